/*
 * Writes a list of policy entries to a registry store, then reads the same list back to report
 * which entries are present and which hold the expected value. Apply and Read resolve each entry's
 * key path, value name and kind the same way, so reading back the entries that were applied gives
 * one status per entry, in the same order. The store is injected and defaults to
 * HklmRegistryStore.
 */
#nullable enable
namespace SolleTor.Configuration.Abstractions;
using System;
using System.Collections.Generic;

/// <summary>
/// Applies / reads back the managed-browser policy (switch ON/OFF) through the registry
/// boundary. Built on the existing <see cref="IRegistryStore"/>.
/// </summary>
public sealed class ManagedBrowserPolicyWriter
{
    private readonly IRegistryStore _registry;

    public ManagedBrowserPolicyWriter(IRegistryStore? registry = null)
    {
        _registry = registry ?? new HklmRegistryStore();
    }

    /// <summary>
    /// Writes each managed entry. Non-throwing at the boundary — failures surface as a <c>false</c>
    /// with the error message.
    /// </summary>
    public ManagedBrowserPolicyApplyResult Apply(IReadOnlyList<ManagedPolicyEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (!OperatingSystem.IsWindows())
        {
            return ManagedBrowserPolicyApplyResult.NotWindows;
        }
        int written = 0;
        try
        {
            foreach (ManagedPolicyEntry e in entries)
            {
                // A null or empty ValueName becomes the empty name, which addresses the key's
                // default value; ReadEntry maps it the same way, so reads hit the value that was
                // written.
                string name = string.IsNullOrEmpty(e.ValueName) ? string.Empty : e.ValueName;
                if (e.Kind == ManagedPolicyValueKind.Dword)
                {
                    // Value is parsed as a decimal int and falls back to 0 when it does not parse,
                    // e.g. "1" writes 1 and "abc" writes 0.
                    int dw = int.TryParse(e.Value, out int n) ? n : 0;
                    _registry.WriteDword(e.KeyPath, name, dw);
                }
                else
                {
                    _registry.WriteString(e.KeyPath, name, e.Value);
                }
                // written counts only completed entries, so a failure on the third entry reports
                // 2.
                written++;
            }
            return new ManagedBrowserPolicyApplyResult(true, written, false, null);
        }
        catch (UnauthorizedAccessException)
        {
            // Access and security exceptions set AdminRequired so the caller can ask for
            // elevation; the default store's write methods let these exceptions through.
            return new ManagedBrowserPolicyApplyResult(false, written, true, "Administrator rights are required to write the managed-browser policy.");
        }
        catch (System.Security.SecurityException)
        {
            return new ManagedBrowserPolicyApplyResult(false, written, true, "Administrator rights are required to write the managed-browser policy.");
        }
        catch (Exception ex)
        {
            return new ManagedBrowserPolicyApplyResult(false, written, false, ex.Message);
        }
    }

    /// <summary>Reads back the actual values for diagnostics.</summary>
    public ManagedBrowserPolicyStatus Read(IReadOnlyList<ManagedPolicyEntry> expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        List<ManagedPolicyEntryStatus> statuses = new(expected.Count);
        foreach (ManagedPolicyEntry entry in expected)
        {
            (bool present, bool matches) = ReadEntry(entry);
            statuses.Add(new ManagedPolicyEntryStatus(entry, present, matches));
        }
        return new ManagedBrowserPolicyStatus(statuses);
    }

    private (bool Present, bool Matches) ReadEntry(ManagedPolicyEntry entry)
    {
        string name = string.IsNullOrEmpty(entry.ValueName) ? string.Empty : entry.ValueName;
        if (entry.Kind == ManagedPolicyValueKind.Dword)
        {
            int? raw = _registry.ReadDword(entry.KeyPath, name);
            if (!raw.HasValue)
            {
                return (false, false);
            }
            // The entry matches only when its Value parses and equals the stored number, so an
            // entry whose Value does not parse never matches, even though Apply wrote 0 for it.
            return (true, int.TryParse(entry.Value, out int expected) && raw.Value == expected);
        }
        // The store reads null for a value of another kind, so an entry expected as a string but
        // stored as a DWORD reports as not present.
        string? raw2 = _registry.ReadString(entry.KeyPath, name);
        if (raw2 is null)
        {
            return (false, false);
        }
        // String values compare ordinally and ignore case, so an expected "Enabled" matches a
        // stored "enabled".
        return (true, string.Equals(raw2, entry.Value, StringComparison.OrdinalIgnoreCase));
    }
}
