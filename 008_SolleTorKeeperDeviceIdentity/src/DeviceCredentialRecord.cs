using System;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.DeviceIdentity;

/// <summary>
/// The persisted device identity: the device's own ECDSA P-256 private
/// key plus the server-issued access/refresh tokens.
/// </summary>
public sealed class DeviceCredentialRecord
{
    /// <summary>
    /// Save rewrites zero or negative values as 1.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; } = 1;

    /// <summary>The ECDSA P-256 private key, PKCS#8 DER, base64.</summary>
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

    /// <summary>True if this record has enough material to attempt remote connectivity.</summary>
    [JsonIgnore]
    public bool IsUsable =>
        !string.IsNullOrWhiteSpace(DeviceId)
        && !string.IsNullOrWhiteSpace(RefreshToken);

    /// <summary>True when the access token exists and is not within <paramref name="margin"/> of expiry.</summary>
    public bool HasFreshAccessToken(TimeSpan margin) =>
        !string.IsNullOrWhiteSpace(AccessToken)
        && AccessTokenExpiresAtUtc.HasValue
        && AccessTokenExpiresAtUtc.Value > DateTimeOffset.UtcNow + margin;

    /// <summary>Public key PEM derived from the (valid) private key, for a self-check against the server row.</summary>
    public string? TryDerivePublicKeyPem()
    {
        if (string.IsNullOrWhiteSpace(PrivateKeyPkcs8Base64))
        {
            return null;
        }

        byte[] der;
        try
        {
            der = System.Convert.FromBase64String(PrivateKeyPkcs8Base64);
        }
        catch (System.FormatException)
        {
            return null;
        }

        // The ECDSA import is tried first; the RSA attempt only runs when the DER is not an
        // importable EC key.
        try
        {
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(der, out _);
            return ecdsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
        }

        try
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportPkcs8PrivateKey(der, out _);
            return rsa.ExportSubjectPublicKeyInfoPem();
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
        }

        // Null covers empty text, bad base64 and DER that neither algorithm can import.
        return null;
    }

    /// <summary>
    /// The validated ECDSA P-256 PKCS#8 private key as raw bytes, for the caller to
    /// <c>ImportPkcs8PrivateKey</c>. Returns <see langword="null"/> when the stored
    /// value does not decode as a base64 string or as an importable ECDSA key —
    /// callers must treat that as "device key unusable" rather than attempting to
    /// sign with it. Does not return an ECDsa instance; the caller decides the import
    /// scope/source (and therefore disposal).
    /// </summary>
    public byte[]? TryGetEcPrivateKeyPkcs8()
    {
        if (string.IsNullOrWhiteSpace(PrivateKeyPkcs8Base64))
        {
            return null;
        }

        byte[] der;
        try
        {
            der = System.Convert.FromBase64String(PrivateKeyPkcs8Base64);
        }
        catch (System.FormatException)
        {
            return null;
        }

        try
        {
            // The import is only a check; the throwaway key is disposed and the original bytes are
            // returned.
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(der, out _);
            return der;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
        catch (System.FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The key, device id and enrollment time are carried over, and LastRefreshedAtUtc is stamped
    /// with the current time.
    /// </summary>
    public DeviceCredentialRecord WithTokens(string accessToken, DateTimeOffset accessTokenExpiresAtUtc, string refreshToken, DateTimeOffset refreshTokenExpiresAtUtc)
        => new DeviceCredentialRecord
        {
            SchemaVersion = SchemaVersion,
            PrivateKeyPkcs8Base64 = PrivateKeyPkcs8Base64,
            DeviceId = DeviceId,
            AccessToken = accessToken,
            AccessTokenExpiresAtUtc = accessTokenExpiresAtUtc,
            RefreshToken = refreshToken,
            RefreshTokenExpiresAtUtc = refreshTokenExpiresAtUtc,
            EnrolledAtUtc = EnrolledAtUtc,
            LastRefreshedAtUtc = DateTimeOffset.UtcNow,
        };
}
