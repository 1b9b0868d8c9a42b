/*
 * Reads and writes values under HKEY_LOCAL_MACHINE for the IRegistryStore abstraction, opening and
 * disposing a key on each call so no handle is kept between calls. On non-Windows hosts every read
 * reports absence (false or null), and every write or delete does nothing. Reads turn security,
 * access and I/O failures into that same absence result, while writes let those exceptions reach
 * the caller.
 */
using System.Security;
using Microsoft.Win32;

namespace SolleTor.Configuration.Abstractions;

/// <summary>Registers under HKEY_LOCAL_MACHINE (monitoring, policy, product).</summary>
public sealed class HklmRegistryStore : IRegistryStore
{
    public bool KeyExists(string keyPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            // A missing key gives null, so false here; an access failure is caught below and also
            // gives false, so callers cannot tell the two apart.
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            return key is not null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    public string[]? ReadMultiString(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            // A REG_MULTI_SZ value comes back as string[]. A plain string value is wrapped into a
            // one-element array. Any other kind, or a missing key or value, gives null.
            return key?.GetValue(valueName) switch
            {
                string[] values => values,
                string single => [single],
                _ => null
            };
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public string? ReadString(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            // Only string values pass; a REG_DWORD or multi-string value under this name reads as
            // null.
            return key?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public int? ReadDword(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            // REG_DWORD values come back as int; a string such as "1" or a QWORD yields null
            // rather than being converted.
            return key?.GetValue(valueName) is int value ? value : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public void WriteMultiString(string keyPath, string valueName, IReadOnlyList<string> values)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // CreateSubKey opens the key, or creates it along with any missing parents. Writes have no
        // catch, so permission errors propagate.
        using var key = Registry.LocalMachine.CreateSubKey(keyPath);
        key.SetValue(valueName, values.ToArray(), RegistryValueKind.MultiString);
    }

    public void WriteString(string keyPath, string valueName, string value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var key = Registry.LocalMachine.CreateSubKey(keyPath);
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    public void WriteDword(string keyPath, string valueName, int value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var key = Registry.LocalMachine.CreateSubKey(keyPath);
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    public void DeleteValue(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The key is opened writable, so a permission failure on open throws to the caller. A
        // missing key, or below a missing value, is a no-op.
        using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
        if (key is null)
        {
            return;
        }

        key.DeleteValue(valueName, throwOnMissingValue: false);
    }
}
