/*
 * Reads monitoring settings from HKLM through an IRegistryStore, preferring the canonical value
 * under the Monitoring key and falling back to legacy names or value kinds. Path-prefix lists
 * check the canonical multi-string first, then the legacy KeeperRS value. The debug-commands flag
 * accepts string forms first and a DWORD second. Absence is reported as an empty array or null
 * rather than as an error.
 */
namespace SolleTor.Configuration.Abstractions;

/// <summary>Single source of truth for reading monitoring registry values.</summary>
public static class MonitoringRegistryReader
{
    /// <summary>Allowed executable path prefixes — new value name first, then legacy.</summary>
    public static string[] ReadAllowedPathPrefixes(IRegistryStore store)
    {
        return ReadPathPrefixesWithFallback(
            store,
            "ChildExecutionAllowedPathPrefixes",
            "ChildCustomAllowedExecutablePaths");
    }

    /// <summary>Blocked executable path prefixes — new value name first, then legacy.</summary>
    public static string[] ReadBlockedPathPrefixes(IRegistryStore store)
    {
        return ReadPathPrefixesWithFallback(
            store,
            "ChildExecutionBlockedPathPrefixes",
            "ChildCustomBlockedExecutablePaths");
    }

    private static string[] ReadPathPrefixesWithFallback(
        IRegistryStore store,
        string canonicalValueName,
        string legacyValueName)
    {
        var canonical = store.ReadMultiString(@"SOFTWARE\SolleTor\Monitoring", canonicalValueName);
        // Any non-null result wins, even an empty array, so a present but empty canonical value
        // hides the legacy one.
        if (canonical is not null)
        {
            return canonical;
        }

        return store.ReadMultiString(@"SOFTWARE\SolleTor\KeeperRS", legacyValueName)
            ?? Array.Empty<string>();
    }

    /// <summary>
    /// HKLM <c>SOFTWARE\SolleTor\Monitoring\EnableCompanionDebugCommands</c>.
    /// Accepts registry strings (<c>"true"</c> / <c>"1"</c>) and legacy REG_DWORD <c>1</c>.
    /// </summary>
    public static bool? ReadCompanionDebugCommandsEnabled(IRegistryStore store)
    {
        var raw = store.ReadString(
            @"SOFTWARE\SolleTor\Monitoring",
            "EnableCompanionDebugCommands");

        if (raw is not null)
        {
            var trimmed = raw.Trim();
            // bool.TryParse ignores case, so "True" and "FALSE" both parse; other text falls
            // through to the "1"/"0" check.
            if (bool.TryParse(trimmed, out var parsed))
            {
                return parsed;
            }

            // A string value in neither form gives null without trying the DWORD read.
            return trimmed switch
            {
                "1" => true,
                "0" => false,
                _ => null
            };
        }

        var dword = store.ReadDword(@"SOFTWARE\SolleTor\Monitoring", "EnableCompanionDebugCommands");
        if (dword is not null)
        {
            // Any nonzero DWORD counts as enabled; for example, 2 gives true.
            return dword.Value != 0;
        }

        return null;
    }
}
