/*
 * Holds the device's persisted identity: a Base64 PKCS8 private key, the device id, access and
 * refresh tokens with their expiry times, and enrollment and refresh timestamps, mapped to
 * snake_case JSON names. Properties are init-only, so WithTokens builds a new record rather than
 * changing this one. IsUsable and HasFreshAccessToken decide whether a stored record and its
 * access token can be reused. The Try methods decode the key and return null instead of throwing
 * on missing or bad data.
 */
using System;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace SolleTor.Keeper.DeviceIdentity;

public sealed class DeviceCredentialRecord
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("private_key_pkcs8_base64")]
    public string PrivateKeyPkcs8Base64 { get; init; } = string.Empty;

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = string.Empty;

    [JsonPropertyName("access_token_expires_at_utc")]
    public DateTimeOffset? AccessTokenExpiresAtUtc { get; init; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; } = string.Empty;

    [JsonPropertyName("refresh_token_expires_at_utc")]
    public DateTimeOffset? RefreshTokenExpiresAtUtc { get; init; }

    [JsonPropertyName("enrolled_at_utc")]
    public DateTimeOffset? EnrolledAtUtc { get; init; }

    [JsonPropertyName("last_refreshed_at_utc")]
    public DateTimeOffset? LastRefreshedAtUtc { get; init; }

    /// <summary>
    /// A record counts as usable with just a device id and a refresh token; the access token and
    /// private key are not checked here.
    /// </summary>
    [JsonIgnore]
    public bool IsUsable =>
        !string.IsNullOrWhiteSpace(DeviceId) &&
        !string.IsNullOrWhiteSpace(RefreshToken);

    /// <summary>
    /// Example: with a five-minute margin, a token that expires in three minutes counts as stale,
    /// so callers refresh early; a missing expiry also counts as stale.
    /// </summary>
    public bool HasFreshAccessToken(TimeSpan margin) =>
        !string.IsNullOrWhiteSpace(AccessToken) &&
        AccessTokenExpiresAtUtc.HasValue &&
        AccessTokenExpiresAtUtc.Value > DateTimeOffset.UtcNow + margin;

    /// <summary>
    /// Derives the SPKI PEM of the device's own public key from the stored
    /// PKCS8 private key. Tries ECDSA first, then RSA.
    /// </summary>
    public string? TryDerivePublicKeyPem()
    {
        if (string.IsNullOrWhiteSpace(PrivateKeyPkcs8Base64))
        {
            return null;
        }

        byte[] der;
        try
        {
            der = Convert.FromBase64String(PrivateKeyPkcs8Base64);
        }
        catch (FormatException)
        {
            return null;
        }

        try
        {
            // A key that ECDsa cannot import throws CryptographicException, which is swallowed so
            // the RSA attempt runs next.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(der, out _);
            return ecdsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (CryptographicException)
        {
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(der, out _);
            return rsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (CryptographicException)
        {
            // Neither algorithm accepted the bytes, so the key is treated as unreadable.
            return null;
        }
    }

    /// <summary>
    /// Returns the raw PKCS8 bytes of the EC device private key,
    /// validated by a throwaway ECDsa import — or <c>null</c> for missing,
    /// corrupted, or non-EC keys.
    /// </summary>
    public byte[]? TryGetEcPrivateKeyPkcs8()
    {
        if (string.IsNullOrWhiteSpace(PrivateKeyPkcs8Base64))
        {
            return null;
        }

        try
        {
            var der = Convert.FromBase64String(PrivateKeyPkcs8Base64);
            using var ecdsa = ECDsa.Create();
            // The import only validates the bytes; the decoded array itself is returned, so
            // callers receive exactly what was stored.
            ecdsa.ImportPkcs8PrivateKey(der, out _);
            return der;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the key, device id, schema version and enrollment time, replaces both tokens with
    /// their expiries, and stamps LastRefreshedAtUtc with the current UTC time.
    /// </summary>
    public DeviceCredentialRecord WithTokens(
        string accessToken,
        DateTimeOffset accessTokenExpiresAtUtc,
        string refreshToken,
        DateTimeOffset refreshTokenExpiresAtUtc) =>
        new()
        {
            SchemaVersion = SchemaVersion,
            PrivateKeyPkcs8Base64 = PrivateKeyPkcs8Base64,
            DeviceId = DeviceId,
            AccessToken = accessToken,
            AccessTokenExpiresAtUtc = accessTokenExpiresAtUtc,
            RefreshToken = refreshToken,
            RefreshTokenExpiresAtUtc = refreshTokenExpiresAtUtc,
            EnrolledAtUtc = EnrolledAtUtc,
            LastRefreshedAtUtc = DateTimeOffset.UtcNow
        };
}
