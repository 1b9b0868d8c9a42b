namespace SolleTor.Configuration.Abstractions;

using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

/// <summary>
/// Stable per-machine identifier for board-signed trial-license binding. Anchored in
/// <c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c> (Windows) combined with the BIOS serial when
/// available. Hashed so the raw values never leak into the signing payload or any server log. Cached
/// for the process lifetime — the underlying values are effectively immutable.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>
    /// Changing this key changes every fingerprint, so previously bound licenses would no longer
    /// match.
    /// </summary>
    private const string HmacKey = "SolleTor.MachineFingerprint.v1";
    /// <summary>
    /// Lazy keeps the registry and WMI reads to once per process; a null result is cached too and
    /// never retried.
    /// </summary>
    private static readonly Lazy<string?> Cached = new(ComputeCurrent);

    public static string? Current => Cached.Value;

    private static string? ComputeCurrent()
    {
        string? guid = ReadMachineGuid();
        string? board = ReadBiosSerial();
        return Compute(guid, board);
    }

    /// <summary>
    /// HMAC-SHA256 of MachineGuid + BIOS serial, hex-encoded lowercase. Either input may be null.
    /// Returns <c>null</c> only when both inputs are missing/empty (caller decides whether that is
    /// fatal — typically read-null-on-cache, write-fail-on-Pro-bind).
    /// </summary>
    public static string? Compute(string? machineGuid, string? biosSerial)
    {
        string? normGuid = NormalizeInput(machineGuid);
        string? normSerial = NormalizeInput(biosSerial);
        // Both missing leaves nothing machine-specific to hash, so no identifier is produced
        // rather than a value shared by all such machines.
        if (normGuid is null && normSerial is null)
        {
            return null;
        }
        // The "-" marker and newline separator keep a missing input distinct from an empty one and
        // stop two inputs from running together, e.g. guid "ab" plus serial "c" cannot collide
        // with "a" plus "bc".
        string payload = (normGuid ?? "-") + "\n" + (normSerial ?? "-");
        using HMACSHA256 mac = new(Encoding.UTF8.GetBytes(HmacKey));
        byte[] hash = mac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        // 32 hash bytes give a 64-character lowercase hex string.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Rejects placeholder/sentinel serials commonly returned on VMs and cheap motherboards. Matching is
    /// case-insensitive and trim-tolerant.
    /// </summary>
    private static readonly string[] PlaceholderSerials =
    [
        "to be filled by o.e.m.",
        "default string",
        "system serial number",
        "none",
        "n/a",
        "0",
    ];

    private static string? NormalizeInput(string? value)
    {
        string? trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }
        // Placeholders are compared lowercased and trimmed, but a real value is returned trimmed
        // with its original casing, so casing still affects the hash.
        return PlaceholderSerials.Contains(trimmed.ToLowerInvariant()) ? null : trimmed;
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            using RegistryKey? root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? crypto = root?.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return crypto?.GetValue("MachineGuid") as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ReadBiosSerial()
    {
        try
        {
            // Takes the first BIOS row with a non-null serial; placeholder filtering happens later
            // in Compute.
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            foreach (System.Management.ManagementBaseObject mo in searcher.Get())
            {
                using (mo)
                {
                    string? value = mo["SerialNumber"] as string;
                    if (value is not null)
                    {
                        return value;
                    }
                }
            }
        }
        catch (Exception)
        {
            // Some VMs / locked-down systems reject WMI queries — fall back to MachineGuid alone.
        }
        return null;
    }
}
