/*
 * Gives callers get and set operations for monitoring settings in HKLM, reading through
 * MonitoringRegistryReader and writing through the same IRegistryStore. Path-prefix writes go to
 * the canonical value under the Monitoring key. They then remove the matching legacy value under
 * the KeeperRS key, so later reads no longer fall back to old data.
 */
using System.Security;

namespace SolleTor.Configuration.Abstractions;

public sealed class MonitoringConfigurationFacade
{
    private readonly IRegistryStore _store;

    public MonitoringConfigurationFacade(IRegistryStore? store = null)
    {
        _store = store ?? new HklmRegistryStore();
    }

    public IReadOnlyList<string> GetAllowedPathPrefixes()
        => MonitoringRegistryReader.ReadAllowedPathPrefixes(_store);

    public IReadOnlyList<string> GetBlockedPathPrefixes()
        => MonitoringRegistryReader.ReadBlockedPathPrefixes(_store);

    public void SetAllowedPathPrefixes(IEnumerable<string> paths)
    {
        WritePathPrefixes("ChildExecutionAllowedPathPrefixes", "ChildCustomAllowedExecutablePaths", paths);
    }

    public void SetBlockedPathPrefixes(IEnumerable<string> paths)
    {
        WritePathPrefixes("ChildExecutionBlockedPathPrefixes", "ChildCustomBlockedExecutablePaths", paths);
    }

    /// <summary>
    /// An absent or unrecognized value reads as disabled.
    /// </summary>
    public bool GetCompanionDebugCommandsEnabled()
        => MonitoringRegistryReader.ReadCompanionDebugCommandsEnabled(_store) ?? false;

    /// <summary>
    /// Stored as a canonical string that <see cref="MonitoringRegistryReader.ReadCompanionDebugCommandsEnabled"/>
    /// reads back.
    /// </summary>
    public void SetCompanionDebugCommandsEnabled(bool value)
    {
        _store.WriteString(
            @"SOFTWARE\SolleTor\Monitoring",
            "EnableCompanionDebugCommands",
            value ? "true" : "false");
    }

    private void WritePathPrefixes(string canonicalValueName, string legacyValueName, IEnumerable<string> paths)
    {
        // Blank entries are dropped, and the rest are trimmed and de-duplicated ignoring case,
        // keeping the first spelling. For example, " C:\Tools ", "c:\tools" and "" become the
        // single entry C:\Tools.
        var normalized = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An empty list deletes the value rather than storing an empty one. Once the legacy value
        // is also deleted, reads return an empty list.
        if (normalized.Length == 0)
        {
            _store.DeleteValue(@"SOFTWARE\SolleTor\Monitoring", canonicalValueName);
        }
        else
        {
            _store.WriteMultiString(@"SOFTWARE\SolleTor\Monitoring", canonicalValueName, normalized);
        }

        // This runs only after the canonical write succeeds; a failing write throws first and
        // leaves the legacy value in place.
        TryDeleteLegacy(legacyValueName);
    }

    private void TryDeleteLegacy(string legacyValueName)
    {
        try
        {
            _store.DeleteValue(@"SOFTWARE\SolleTor\KeeperRS", legacyValueName);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            // HKLM is admin-writable; legacy cleanup is best-effort.
        }
    }
}
