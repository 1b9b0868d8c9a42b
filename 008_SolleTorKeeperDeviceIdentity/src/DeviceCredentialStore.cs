using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace SolleTor.Keeper.DeviceIdentity;

/// <summary>
/// DPAPI(LocalMachine)-protected storage for the remote device identity
/// under <c>HKLM\SOFTWARE\SolleTor\KeeperRS</c> (machine scope, not under a
/// user profile). Off Windows nothing is stored and every read finds no credential.
/// </summary>
public sealed class DeviceCredentialStore
{
    private const string RegistryKeyPath = @"SOFTWARE\SolleTor\KeeperRS";
    private const string ValueName = "RemoteCredentialProtected";

    // Binds the protected blob to this credential key of this application.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SolleTor.Keeper.RemoteCredentialStore.v1");

    /// <summary>
    /// Reads ignore property-name case, so JSON keys with other casing still bind.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly RegistryHive _hive;
    private readonly string _keyPath;

    public DeviceCredentialStore()
        : this(RegistryHive.LocalMachine, RegistryKeyPath)
    {
    }

    /// <summary>
    /// Another hive or path can be supplied here; only the LocalMachine hive gets the ACL hardening
    /// in Save.
    /// </summary>
    internal DeviceCredentialStore(RegistryHive hive, string keyPath)
    {
        _hive = hive;
        _keyPath = keyPath;
    }

    /// <summary>Load the stored credential, or null if none / unreadable / incomplete.</summary>
    public DeviceCredentialRecord? Load()
    {
        var record = Read();
        // A record that decrypts but lacks a device id or refresh token reads the same as having
        // none.
        return record is { IsUsable: true } ? record : null;
    }

    /// <summary>
    /// Load the stored record when it holds a device private key, or <c>null</c>
    /// otherwise, regardless of whether <see cref="DeviceCredentialRecord.IsUsable"/>.
    /// </summary>
    public DeviceCredentialRecord? LoadDeviceKey()
    {
        var record = Read();
        // A key-only record, for example one saved before tokens are issued, is still returned
        // here.
        return record is not null && !string.IsNullOrWhiteSpace(record.PrivateKeyPkcs8Base64) ? record : null;
    }

    private DeviceCredentialRecord? Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var hklm = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(_keyPath);
            // A missing key, missing value or non-string value all lead to a null return.
            var protectedBase64 = key?.GetValue(ValueName) as string;
            if (string.IsNullOrWhiteSpace(protectedBase64))
            {
                return null;
            }

            var protectedBytes = Convert.FromBase64String(protectedBase64);
            // With LocalMachine scope, any process on this machine that can read the value can
            // decrypt it; the registry ACL limits who can read it.
            var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<DeviceCredentialRecord>(json, SerializerOptions);
        }
        catch (Exception ex) when (ex is CryptographicException
            or FormatException
            or JsonException
            or System.Security.SecurityException
            or IOException
            or UnauthorizedAccessException)
        {
            // A corrupt, foreign or undecryptable blob is treated as absent, so callers cannot
            // tell it apart from no credential at all.
            return null;
        }
    }

    /// <summary>Persist the credential (overwrites any existing one).</summary>
    public void Save(DeviceCredentialRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Trimming here means the signed message fields match what is stored.
        var json = JsonSerializer.SerializeToUtf8Bytes(Normalize(record), SerializerOptions);
        var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.LocalMachine);
        var protectedBase64 = Convert.ToBase64String(protectedBytes);

        using var hklm = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
        // Without administrator rights on HKLM this throws; unlike Read, Save lets the exception
        // reach the caller.
        using var key = hklm.CreateSubKey(_keyPath);
        key.SetValue(ValueName, protectedBase64, RegistryValueKind.String);

        // Hardening runs after the write, so the value is briefly stored under the key's existing
        // ACL.
        if (_hive == RegistryHive.LocalMachine)
        {
            // Harden the key after writing so it is locked to SYSTEM/
            // Administrators; failure to do so does not fail the save.
            DeviceCredentialKeySecurity.TryEnsureProtected();
        }
    }

    /// <summary>Erase the local credential (used when leaving/replacing a remote assignment).</summary>
    public void Delete()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var hklm = RegistryKey.OpenBaseKey(_hive, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(_keyPath, writable: true);
            // Only the value is removed; the key and its ACL remain for the next Save.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or IOException
            or UnauthorizedAccessException)
        {
            // Best-effort: nothing to delete or policy prevents it.
        }
    }

    /// <summary>
    /// The string properties are trimmed without null checks, so a record holding a null string
    /// would throw here.
    /// </summary>
    private static DeviceCredentialRecord Normalize(DeviceCredentialRecord record)
        => new DeviceCredentialRecord
        {
            SchemaVersion = record.SchemaVersion <= 0 ? 1 : record.SchemaVersion,
            PrivateKeyPkcs8Base64 = record.PrivateKeyPkcs8Base64.Trim(),
            DeviceId = record.DeviceId.Trim(),
            AccessToken = record.AccessToken.Trim(),
            AccessTokenExpiresAtUtc = record.AccessTokenExpiresAtUtc,
            RefreshToken = record.RefreshToken.Trim(),
            RefreshTokenExpiresAtUtc = record.RefreshTokenExpiresAtUtc,
            EnrolledAtUtc = record.EnrolledAtUtc,
            LastRefreshedAtUtc = record.LastRefreshedAtUtc,
        };
}
