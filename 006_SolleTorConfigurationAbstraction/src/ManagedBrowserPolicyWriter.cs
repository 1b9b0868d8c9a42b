/*
 * Writes a list of managed-browser policy entries into the registry, then reads them back to
 * report for each entry whether its value is present and equal to what was expected. Both
 * directions go through the injected IRegistryStore, which defaults to the HKLM store. Apply turns
 * write failures into a result object instead of throwing. Read relies on the store reporting
 * unreadable values as absent.
 */
using System.Security;

namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// Applies registry-based managed-browser policy entries to HKLM.
/// </summary>
public sealed class ManagedBrowserPolicyWriter
{
    private readonly IRegistryStore _registry;

    public ManagedBrowserPolicyWriter(IRegistryStore? registry = null)
    {
        _registry = registry ?? new HklmRegistryStore();
    }

    public ManagedBrowserPolicyApplyResult Apply(IReadOnlyList<ManagedPolicyEntry> entries)
    {
        // A null list throws even on non-Windows, because this check comes before the platform
        // check.
        ArgumentNullException.ThrowIfNull(entries);

        if (!OperatingSystem.IsWindows())
        {
            return ManagedBrowserPolicyApplyResult.NotWindows;
        }

        var written = 0;
        try
        {
            foreach (var entry in entries)
            {
                // Null and empty names both map to the empty name, which addresses the key's
                // default value.
                var valueName = string.IsNullOrEmpty(entry.ValueName) ? string.Empty : entry.ValueName;

                if (entry.Kind == ManagedPolicyValueKind.Dword)
                {
                    // A value that does not parse as an int is written as 0; for example, "abc"
                    // stores DWORD 0.
                    var numeric = int.TryParse(entry.Value, out var parsed) ? parsed : 0;
                    _registry.WriteDword(entry.KeyPath, valueName, numeric);
                }
                else
                {
                    _registry.WriteString(entry.KeyPath, valueName, entry.Value);
                }

                // Only completed writes are counted, so after an exception Written tells how many
                // earlier entries already landed. Those writes are not undone.
                written++;
            }

            return new ManagedBrowserPolicyApplyResult(
                Succeeded: true,
                Written: written,
                AdminRequired: false,
                Error: null);
        }
        catch (UnauthorizedAccessException)
        {
            return new ManagedBrowserPolicyApplyResult(
                Succeeded: false,
                Written: written,
                AdminRequired: true,
                Error: "Administrator rights are required to write the managed-browser policy.");
        }
        catch (SecurityException)
        {
            return new ManagedBrowserPolicyApplyResult(
                Succeeded: false,
                Written: written,
                AdminRequired: true,
                Error: "Administrator rights are required to write the managed-browser policy.");
        }
        catch (Exception ex)
        {
            return new ManagedBrowserPolicyApplyResult(
                Succeeded: false,
                Written: written,
                AdminRequired: false,
                Error: ex.Message);
        }
    }

    public ManagedBrowserPolicyStatus Read(IReadOnlyList<ManagedPolicyEntry> expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        var results = new List<ManagedPolicyEntryStatus>(expected.Count);

        foreach (var entry in expected)
        {
            var (present, matches) = ReadEntry(entry);
            results.Add(new ManagedPolicyEntryStatus(entry, present, matches));
        }

        return new ManagedBrowserPolicyStatus(results);
    }

    private (bool Present, bool Matches) ReadEntry(ManagedPolicyEntry entry)
    {
        var valueName = string.IsNullOrEmpty(entry.ValueName) ? string.Empty : entry.ValueName;

        if (entry.Kind == ManagedPolicyValueKind.Dword)
        {
            // If the value is stored as another kind, or cannot be read, the store returns null
            // and the entry counts as absent.
            var current = _registry.ReadDword(entry.KeyPath, valueName);
            if (current is null)
            {
                return (false, false);
            }

            // A stored value counts as present even when the expected Value does not parse, but in
            // that case it never matches.
            return (true, int.TryParse(entry.Value, out var expected) && current.Value == expected);
        }

        var currentValue = _registry.ReadString(entry.KeyPath, valueName);
        if (currentValue is null)
        {
            return (false, false);
        }

        // Strings match ignoring case; for example, a stored "TRUE" matches an expected "true".
        return (true, string.Equals(currentValue, entry.Value, StringComparison.OrdinalIgnoreCase));
    }
}
