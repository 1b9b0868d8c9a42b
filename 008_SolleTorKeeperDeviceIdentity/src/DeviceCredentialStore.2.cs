/*
 * Persists one DeviceCredentialRecord as a single string value under HKLM in the 64-bit registry
 * view. Save normalizes the record and serializes it to UTF-8 JSON. It then encrypts the JSON with
 * DPAPI at machine scope plus fixed entropy, stores the result as Base64, and tries to tighten the
 * key's ACL through DeviceCredentialKeySecurity. Load reverses those steps and returns null when
 * the value is absent, cannot be decoded or decrypted, or yields an unusable record. Delete
 * removes the value and ignores a missing key or access errors.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SolleTor.Keeper.DeviceIdentity;

public sealed class DeviceCredentialStore
{
    private const string RegistryKeyPath = @"SOFTWARE\SolleTor\KeeperRS";
    private const string ValueName = "RemoteCredentialProtected";

    /// <summary>
    /// The same entropy bytes must be passed to Protect and Unprotect; changing them makes every
    /// previously stored value undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SolleTor.Keeper.RemoteCredentialStore.v1");
    /// <summary>
    /// Case-insensitive matching lets Load read JSON whose property casing differs from the
    /// JsonPropertyName values.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public DeviceCredentialRecord? Load()
    {
        try
        {
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = localMachine.OpenSubKey(RegistryKeyPath);
            if (key?.GetValue(ValueName) is not string protectedValue || string.IsNullOrWhiteSpace(protectedValue))
            {
                return null;
            }

            var serialized = Convert.FromBase64String(protectedValue);
            // Machine scope ties decryption to this computer rather than to the account that saved
            // the value.
            var unprotected = ProtectedData.Unprotect(serialized, Entropy, DataProtectionScope.LocalMachine);
            var record = JsonSerializer.Deserialize<DeviceCredentialRecord>(unprotected, SerializerOptions);
            // A record lacking a device id or refresh token is reported the same way as no record
            // at all.
            return record?.IsUsable == true ? record : null;
        }
        catch (Exception exception) when (exception is CryptographicException
            or FormatException
            or JsonException
            or System.Security.SecurityException
            or IOException
            or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(DeviceCredentialRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Normalizing first means stored strings never carry surrounding whitespace.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(Normalize(record), SerializerOptions);
        var protectedValue = Convert.ToBase64String(ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine));

        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey opens the key if it already exists; errors here are not caught, so Save
        // throws where Load would return null.
        using var key = localMachine.CreateSubKey(RegistryKeyPath);

        key.SetValue(ValueName, protectedValue, RegistryValueKind.String);
        // The result is ignored: the value stays written even if the permissions could not be
        // tightened.
        DeviceCredentialKeySecurity.TryEnsureProtected();
    }

    public void Delete()
    {
        try
        {
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = localMachine.OpenSubKey(RegistryKeyPath, writable: true);
            // Passing false for throwOnMissingValue makes repeated deletes harmless, and a missing
            // key yields null and is skipped.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
            or IOException
            or UnauthorizedAccessException)
        {
        }
    }

    private static DeviceCredentialRecord Normalize(DeviceCredentialRecord record) =>
        new()
        {
            SchemaVersion = record.SchemaVersion <= 0 ? 1 : record.SchemaVersion,
            PrivateKeyPkcs8Base64 = record.PrivateKeyPkcs8Base64.Trim(),
            DeviceId = record.DeviceId.Trim(),
            AccessToken = record.AccessToken.Trim(),
            AccessTokenExpiresAtUtc = record.AccessTokenExpiresAtUtc,
            RefreshToken = record.RefreshToken.Trim(),
            RefreshTokenExpiresAtUtc = record.RefreshTokenExpiresAtUtc,
            EnrolledAtUtc = record.EnrolledAtUtc,
            LastRefreshedAtUtc = record.LastRefreshedAtUtc
        };
}
