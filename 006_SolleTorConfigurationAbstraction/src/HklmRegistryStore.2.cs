/*
 * Reads and writes values under HKEY_LOCAL_MACHINE. Each call opens the key, does one operation
 * and disposes it, so no handle is held between calls. On non-Windows hosts every method does
 * nothing, and reads return false or null. Reads turn security, access and I/O failures into the
 * same false or null as a missing key or value. Writes let those exceptions reach the caller,
 * which is how ManagedBrowserPolicyWriter can report missing elevation.
 */
#nullable enable
namespace SolleTor.Configuration.Abstractions;
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Reads/writes HKLM\SOFTWARE\SolleTor\* through the .NET registry API (never reg.exe).
/// The host (tray / setup) must run elevated to write; reads work for any admin.
/// </summary>
public sealed class HklmRegistryStore : IRegistryStore
{
    public bool KeyExists(string keyPath)
    {
        if (!OperatingSystem.IsWindows()) { return false; }
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath);
            // OpenSubKey opens read-only and gives null for a path that does not exist, so read
            // rights are enough and a missing key reads as false.
            return key is not null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return false;
        }
    }

    public string[]? ReadMultiString(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows()) { return null; }
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath);
            // A missing key and a missing value both give null here, which falls to the null arm
            // of the switch below.
            object? raw = key?.GetValue(valueName);
            // GetValue may hand back the array directly or (for REG_SZ) a plain string -- normalise to a
            // single-element array in the latter case.
            return raw switch
            {
                string[] sa => sa,
                string s => [s],
                _ => null,
            };
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }

    public string? ReadString(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows()) { return null; }
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath);
            // Only string-kind values such as REG_SZ come back as string, so a REG_MULTI_SZ or
            // DWORD value reads as null, just like a missing one.
            return key?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }

    public int? ReadDword(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows()) { return null; }
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath);
            // DWORD values come back boxed as int; any other kind, including a QWORD that arrives
            // as long, gives null.
            return key?.GetValue(valueName) is int v ? v : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }

    public void WriteMultiString(string keyPath, string valueName, IReadOnlyList<string> values)
    {
        if (!OperatingSystem.IsWindows()) { return; }
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath);
        // CreateSubKey creates any missing path segments and opens the key for writing, so a fresh
        // path needs no setup; nothing is caught here, so access failures propagate.
        key.SetValue(valueName, values.ToArray(), RegistryValueKind.MultiString);
    }

    public void WriteString(string keyPath, string valueName, string value)
    {
        if (!OperatingSystem.IsWindows()) { return; }
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath);
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    public void WriteDword(string keyPath, string valueName, int value)
    {
        if (!OperatingSystem.IsWindows()) { return; }
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath);
        key.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    public void DeleteValue(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows()) { return; }
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
        // A missing key leaves key null and a missing value is ignored, so deleting something
        // absent does nothing; opening for write can still throw when rights are missing.
        key?.DeleteValue(valueName, throwOnMissingValue: false);
    }
}
