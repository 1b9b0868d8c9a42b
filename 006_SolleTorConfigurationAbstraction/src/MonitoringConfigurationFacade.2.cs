/*
 * Gives callers one place to read and write the monitoring settings: the path-prefix allow and
 * block lists and the companion debug-command flag. Reads go through MonitoringRegistryReader,
 * which prefers the Monitoring key and falls back to the legacy key. Writes always target the
 * Monitoring key, and list writes then try to remove the matching legacy value so later reads no
 * longer see it.
 */
#nullable enable
namespace SolleTor.Configuration.Abstractions;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed class MonitoringConfigurationFacade
{
    private const string MonitoringKey = @"SOFTWARE\SolleTor\Monitoring";
    private const string LegacyMonitoringKey = @"SOFTWARE\SolleTor\KeeperRS";
    private const string AllowedPathPrefixesValueName = "ChildExecutionAllowedPathPrefixes";
    private const string BlockedPathPrefixesValueName = "ChildExecutionBlockedPathPrefixes";
    private const string CustomAllowedExecutablePathsValueName = "ChildCustomAllowedExecutablePaths";
    private const string CustomBlockedExecutablePathsValueName = "ChildCustomBlockedExecutablePaths";
    private const string CompanionDebugCommandsValueName = "EnableCompanionDebugCommands";

    private readonly IRegistryStore _store;

    public MonitoringConfigurationFacade(IRegistryStore? store = null) =>
        _store = store ?? new HklmRegistryStore();

    public IReadOnlyList<string> GetAllowedPathPrefixes() => MonitoringRegistryReader.ReadAllowedPathPrefixes(_store);

    public IReadOnlyList<string> GetBlockedPathPrefixes() => MonitoringRegistryReader.ReadBlockedPathPrefixes(_store);

    public void SetAllowedPathPrefixes(IEnumerable<string> paths) =>
        WritePathPrefixes(AllowedPathPrefixesValueName, CustomAllowedExecutablePathsValueName, paths);

    public void SetBlockedPathPrefixes(IEnumerable<string> paths) =>
        WritePathPrefixes(BlockedPathPrefixesValueName, CustomBlockedExecutablePathsValueName, paths);

    public bool GetCompanionDebugCommandsEnabled() => MonitoringRegistryReader.ReadCompanionDebugCommandsEnabled(_store) ?? false;

    /// <summary>
    /// Stored as the string "true" or "false", which the reader accepts through bool.TryParse.
    /// </summary>
    public void SetCompanionDebugCommandsEnabled(bool value) =>
        _store.WriteString(MonitoringKey, CompanionDebugCommandsValueName, value ? "true" : "false");

    private void WritePathPrefixes(string canonicalValueName, string legacyValueName, IEnumerable<string> paths)
    {
        // Blank entries are dropped, the rest are trimmed and deduplicated case-insensitively
        // keeping the first spelling, e.g. [" C:\Tools ", "c:\tools", ""] becomes ["C:\Tools"].
        string[] normalised = paths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An empty list removes the canonical value instead of writing an empty one; the legacy
        // delete that follows is what stops the reader from falling back to the old list.
        if (normalised.Length == 0)
        {
            _store.DeleteValue(MonitoringKey, canonicalValueName);
        }
        else
        {
            _store.WriteMultiString(MonitoringKey, canonicalValueName, normalised);
        }

        // Runs after the canonical write, so an exception from that write skips the cleanup, and a
        // failed cleanup leaves the new canonical value in place.
        TryDeleteLegacy(legacyValueName);
    }

    private void TryDeleteLegacy(string legacyValueName)
    {
        try
        {
            _store.DeleteValue(LegacyMonitoringKey, legacyValueName);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            // Best-effort cleanup; readers already prefer the canonical value.
        }
    }
}
