/*
 * Moves credentials from an older remote-sync store into a DeviceCredentialStore. MigrateAsync
 * reads two DPAPI-protected JSON files through ReadProtectedJsonAsync. It saves one combined
 * record, but only when the store is empty and the credential has both a device id and a refresh
 * token. Whenever the store holds a record afterwards, whether just imported or already present,
 * TryDelete removes both legacy files. The return value is the imported device id, or null when
 * nothing was imported.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SolleTor.Keeper.DeviceIdentity;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// One-shot migration of the historical MR credential and key blobs into the shared DPAPI identity store.
/// </summary>
internal static class LegacyRemoteSyncStores
{
    /// <summary>
    /// Unprotect succeeds only with the same entropy the blobs were protected with. Otherwise it
    /// throws CryptographicException, which ReadProtectedJsonAsync turns into null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SolleTor.RemoteSync.CredentialStore.v1");
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Removes the old protected blobs only after a successful identity-store save or an already-populated store.
    /// </summary>
    public static async Task<string?> MigrateAsync(
        DeviceCredentialStore identityStore,
        string credentialFilePath,
        string keyFilePath,
        CancellationToken cancellationToken)
    {
        var hasCredential = File.Exists(credentialFilePath);
        var keyBinExists = File.Exists(keyFilePath);
        // When neither file exists, there is nothing to import or delete, so the method returns
        // null without touching the store.
        if (!hasCredential && !keyBinExists)
        {
            return null;
        }

        string? importedDeviceId = null;
        // An existing record in the store wins. Legacy data is imported only into an empty store,
        // and only when the credential file exists.
        if (identityStore.Load() is null && hasCredential)
        {
            var credential = await ReadProtectedJsonAsync<LegacyCredentialRecord>(credentialFilePath, cancellationToken);
            // An unreadable or malformed credential comes back null, and a record with a blank
            // device id or refresh token is skipped. In both cases nothing is saved, the store
            // stays empty, and so the files are kept.
            if (credential is not null
                && !string.IsNullOrWhiteSpace(credential.DeviceId)
                && !string.IsNullOrWhiteSpace(credential.RefreshToken))
            {
                // A missing or unreadable key file does not block the import; the private key
                // falls back to an empty string.
                var key = keyBinExists ? await ReadProtectedJsonAsync<LegacyDeviceKeyRecord>(keyFilePath, cancellationToken) : null;
                identityStore.Save(new DeviceCredentialRecord
                {
                    PrivateKeyPkcs8Base64 = key?.PrivateKeyPkcs8Base64 ?? string.Empty,
                    DeviceId = credential.DeviceId,
                    AccessToken = credential.AccessToken,
                    AccessTokenExpiresAtUtc = credential.AccessTokenExpiresAtUtc,
                    RefreshToken = credential.RefreshToken,
                    RefreshTokenExpiresAtUtc = credential.RefreshTokenExpiresAtUtc,
                    EnrolledAtUtc = credential.EnrolledAtUtc,
                    LastRefreshedAtUtc = credential.LastRefreshedAtUtc,
                });
                importedDeviceId = credential.DeviceId;
            }
        }

        // Remove the old files once the shared identity store is populated.
        if (identityStore.Load() is not null || importedDeviceId is not null)
        {
            TryDelete(credentialFilePath);
            TryDelete(keyFilePath);
        }

        return importedDeviceId;
    }

    /// <summary>
    /// Only IO and access errors are swallowed here; any other exception from File.Delete
    /// propagates to MigrateAsync.
    /// </summary>
    private static void TryDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Best-effort removal of the legacy key/credential blobs; an undeletable file must not fail the migration.
        }
    }

    private static async Task<T?> ReadProtectedJsonAsync<T>(string filePath, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
            // With CurrentUser scope, decryption works only under the Windows user account that
            // protected the data.
            var serializedBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<T>(serializedBytes, SerializerOptions);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or IOException or FormatException)
        {
            // A read, decryption or parse failure is reported as null, so the caller treats the
            // file as absent. Cancellation is not in the filter and still propagates.
            return null;
        }
    }

    /// <summary>
    /// String fields default to empty, so a missing device_id or refresh_token reads as blank and
    /// fails the check in MigrateAsync.
    /// </summary>
    private sealed class LegacyCredentialRecord
    {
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
    }

    /// <summary>
    /// Only the private key is read from the key file.
    /// </summary>
    private sealed class LegacyDeviceKeyRecord
    {
        [JsonPropertyName("private_key_pkcs8_base64")]
        public string PrivateKeyPkcs8Base64 { get; init; } = string.Empty;
    }
}
