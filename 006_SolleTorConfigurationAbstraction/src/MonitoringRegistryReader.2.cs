/*
 * Reads the monitoring settings from an IRegistryStore, taking each value from the Monitoring key
 * first and from the legacy key only when the Monitoring value is absent. A missing list reads as
 * an empty array, and a missing or unrecognised debug flag reads as null.
 */
#nullable enable
namespace SolleTor.Configuration.Abstractions;

using System;

public static class MonitoringRegistryReader
{
    private const string MonitoringKey = @"SOFTWARE\SolleTor\Monitoring";
    private const string LegacyMonitoringKey = @"SOFTWARE\SolleTor\KeeperRS";
    private const string AllowedPathPrefixesValueName = "ChildExecutionAllowedPathPrefixes";
    private const string BlockedPathPrefixesValueName = "ChildExecutionBlockedPathPrefixes";
    private const string CustomAllowedExecutablePathsValueName = "ChildCustomAllowedExecutablePaths";
    private const string CustomBlockedExecutablePathsValueName = "ChildCustomBlockedExecutablePaths";
    private const string CompanionDebugCommandsValueName = "EnableCompanionDebugCommands";

    public static string[] ReadAllowedPathPrefixes(IRegistryStore store) =>
        ReadPathPrefixesWithFallback(store, AllowedPathPrefixesValueName, CustomAllowedExecutablePathsValueName);

    public static string[] ReadBlockedPathPrefixes(IRegistryStore store) =>
        ReadPathPrefixesWithFallback(store, BlockedPathPrefixesValueName, CustomBlockedExecutablePathsValueName);

    public static bool? ReadCompanionDebugCommandsEnabled(IRegistryStore store)
    {
        string? raw = store.ReadString(MonitoringKey, CompanionDebugCommandsValueName);
        if (raw is not null)
        {
            string normalised = raw.Trim();
            // bool.TryParse accepts true or false in any case, so " TRUE " reads as true after
            // trimming.
            if (bool.TryParse(normalised, out bool parsedTrimmedBool))
            {
                return parsedTrimmedBool;
            }
            // A string that is neither a bool nor "1"/"0" yields null without trying the DWORD
            // form, which is read only when no string value exists.
            return normalised switch
            {
                "1" => true,
                "0" => false,
                _ => null,
            };
        }

        int? raw2 = store.ReadDword(MonitoringKey, CompanionDebugCommandsValueName);
        if (raw2 is not null)
        {
            // Any nonzero DWORD counts as enabled, e.g. 2 gives true.
            return raw2.Value != 0;
        }
        return null;
    }

    private static string[] ReadPathPrefixesWithFallback(IRegistryStore store, string canonicalValueName, string legacyValueName)
    {
        string[]? monitoring = store.ReadMultiString(MonitoringKey, canonicalValueName);
        // A canonical value that is present wins even when it is empty, so the legacy list is
        // consulted only when the canonical value is missing or holds neither a string nor a
        // string array.
        if (monitoring is not null)
        {
            return monitoring;
        }
        string[]? legacy = store.ReadMultiString(LegacyMonitoringKey, legacyValueName);
        return legacy ?? Array.Empty<string>();
    }
}
