/*
 * Derives a per-machine identifier by HMAC-SHA256 hashing the registry MachineGuid together with
 * the BIOS serial number, returned as lowercase hex. Current computes it once through a Lazy on
 * first access and reuses it for the life of the process. Compute is public, so the same hashing
 * can run on supplied inputs. Blank or placeholder inputs count as missing, and when both are
 * missing the result is null.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SolleTor.Configuration.Abstractions;

public static class MachineFingerprint
{
    private const string HmacKey = "SolleTor.MachineFingerprint.v1";

    public static string? Current => Cached.Value;

    private static string? ComputeCurrent()
    {
        return Compute(ReadMachineGuid(), ReadBiosSerial());
    }

    public static string? Compute(string? machineGuid, string? biosSerial)
    {
        var guid = NormalizeInput(machineGuid);
        var bios = NormalizeInput(biosSerial);
        if (guid is null && bios is null)
        {
            return null;
        }

        // Missing parts become "-" so that one source alone still hashes; for example, a GUID with
        // no serial gives "<guid>\n-". The 32-byte digest becomes 64 hex characters.
        var payload = $"{guid ?? "-"}\n{bios ?? "-"}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(HmacKey));
        var digest = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    private static string? NormalizeInput(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Placeholders are matched in lowercase, but the original casing is returned, so the
        // casing of a real value changes the hash.
        if (PlaceholderSerials.AsSpan().Contains(trimmed.ToLowerInvariant()))
        {
            return null;
        }

        return trimmed;
    }

    private static readonly string[] PlaceholderSerials =
    [
        "to be filled by o.e.m.",
        "default string",
        "system serial number",
        "none",
        "n/a",
        "0"
    ];

    private static readonly Lazy<string?> Cached = new(ComputeCurrent);

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is requested so that a 32-bit process reads the same value instead
            // of the redirected one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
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
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            // The first non-null serial wins, and each WMI object is disposed as the loop
            // advances.
            foreach (ManagementBaseObject bios in searcher.Get())
            {
                using (bios)
                {
                    var serial = bios["SerialNumber"] as string;
                    if (serial is not null)
                    {
                        return serial;
                    }
                }
            }
        }
        catch (Exception)
        {
            // Fall back to MachineGuid only.
        }

        return null;
    }
}
