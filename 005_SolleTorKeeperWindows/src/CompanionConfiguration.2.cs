/*
 * Reads and writes companion settings as values under one HKLM registry key, using private helpers
 * for DWORD booleans, trimmed strings, multi-string lists and round-trip timestamps. Most public
 * getters and setters are thin wrappers over those helpers. Path-prefix lists and the
 * debug-commands flag go to MonitoringConfigurationFacade instead, and the WebGuard getters read
 * through WebGuardRegistrySettings while their setters write raw strings here. The three child
 * execution safeguards share a master execution-guard flag that each of their setters recomputes.
 * Changing tamper proofing or watched accounts rebuilds or removes the startup restore script and
 * task; off Windows, reads return defaults and writes do nothing.
 */
using System.Linq;
using SolleTor.Configuration.Abstractions;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

public static class CompanionConfiguration
{
    /// <summary>
    /// Every helper opens this path under Registry.LocalMachine, so writes normally need elevated
    /// rights, and any failure is swallowed, leaving the old value in place.
    /// </summary>
    private const string RegistryKeyPath = "SOFTWARE\\SolleTor\\KeeperRS";
    private const string WatchedAccountsValueName = "WatchedAccounts";
    private const string ProtectedAccountsValueName = "ProtectedAccounts";
    private const string TamperProofingEnabledValueName = "TamperProofingEnabled";
    private const string ChildAdminPreventionValueName = "ChildAdminPreventionEnabled";
    private const string ApprovedAdminAccountSidsValueName = "ApprovedAdminAccountSids";
    private const string ServiceAutoStartEnforcementValueName = "ServiceAutoStartEnforcementEnabled";
    private const string SystemIntegrityAutoRepairValueName = "SystemIntegrityAutoRepairEnabled";
    private const string SystemTimeSafeguardValueName = "SystemTimeSafeguardEnabled";
    private const string ApprovedTimeZoneIdValueName = "ApprovedTimeZoneId";
    private const string ChildProcessExecutionGuardValueName = "ChildProcessExecutionGuardEnabled";
    private const string ChildHighRiskExecutableBlockValueName = "ChildHighRiskExecutableBlockEnabled";
    private const string ChildBrowserLimitValueName = "ChildBrowserLimitEnabled";
    private const string ChildAllowedBrowserIdsValueName = "ChildAllowedBrowserIds";
    private const string ChildNonEdgeBrowserBlockValueName = "ChildNonEdgeBrowserBlockEnabled";
    private const string ChildUnknownPathExecutableBlockValueName = "ChildUnknownPathExecutableBlockEnabled";
    private const string ChildCustomAllowedExecutablePathsValueName = "ChildCustomAllowedExecutablePaths";
    private const string ChildCustomBlockedExecutablePathsValueName = "ChildCustomBlockedExecutablePaths";
    private const string WatchedAccountSidsValueName = "WatchedAccountSids";
    private const string WatchedAccountNicknamesValueName = "WatchedAccountNicknames";
    private const string WatchedAccountChildIdsValueName = "WatchedAccountChildIds";

    private const string RemoteEnabledValueName = "RemoteEnabled";
    private const string RemoteApiBaseUrlValueName = "RemoteApiBaseUrl";
    private const string RemoteParentEmailValueName = "RemoteParentEmail";
    private const string RemoteDeviceNameValueName = "RemoteDeviceName";
    private const string RemoteDeviceIdValueName = "RemoteDeviceId";
    private const string RemotePublicKeyPemValueName = "RemotePublicKeyPem";
    private const string RemoteCredentialProtectedValueName = "RemoteCredentialProtected";
    private const string RemoteLastReportAtUtcValueName = "RemoteLastReportAtUtc";
    private const string RemoteLastReportStatusValueName = "RemoteLastReportStatus";
    private const string RemoteLastReportErrorValueName = "RemoteLastReportError";
    private const string FamilySafetyServiceRegistryBaselineValueName = "FamilySafetyServiceRegistryBaseline";

    private const string WebGuardExtensionIdValueName = "WebGuardExtensionId";
    private const string WebGuardUpdateUrlValueName = "WebGuardUpdateUrl";
    private const string WebGuardNmhManifestDirValueName = "WebGuardNmhManifestDir";
    private const string ChromeCloudEnrollmentTokenValueName = "ChromeCloudEnrollmentToken";

    /// <summary>
    /// Path prefixes and the debug-commands flag are stored by this facade, not by the registry
    /// helpers below.
    /// </summary>
    private static readonly MonitoringConfigurationFacade MonitoringConfig = new();
    private static readonly IRegistryStore WebGuardRegistry = new HklmRegistryStore();
    /// <summary>
    /// A fresh settings object is read on every call, so each WebGuard getter sees the current
    /// registry contents and nothing is cached.
    /// </summary>
    private static WebGuardRegistrySettings ReadWebGuardSettings() => WebGuardRegistrySettings.Read(WebGuardRegistry);

    /// <summary>
    /// Tamper proofing counts as on when the value is missing or is not a DWORD.
    /// </summary>
    public static bool IsTamperProofingEnabled() => GetBoolean(TamperProofingEnabledValueName, true);

    public static void SetTamperProofingEnabled(bool value)
    {
        SetBoolean(TamperProofingEnabledValueName, value);
        // The script sync reads the flag back, so if the write silently failed it follows the
        // stored value, not the argument.
        UpdateStartupRestoreSafetyScript();
    }

    public static bool IsChildAdminPreventionEnabled() => GetBoolean(ChildAdminPreventionValueName, true);

    public static void SetChildAdminPreventionEnabled(bool value) => SetBoolean(ChildAdminPreventionValueName, value);

    public static IReadOnlyList<string> GetApprovedAdminAccountSids() =>
        GetList(ApprovedAdminAccountSidsValueName);

    public static void SetApprovedAdminAccountSids(IEnumerable<string> sids) =>
        SetList(ApprovedAdminAccountSidsValueName, sids);

    public static bool IsServiceAutoStartEnforcementEnabled() =>
        GetBoolean(ServiceAutoStartEnforcementValueName, false);

    public static void SetServiceAutoStartEnforcementEnabled(bool value) =>
        SetBoolean(ServiceAutoStartEnforcementValueName, value);

    public static bool IsSystemIntegrityAutoRepairEnabled() =>
        GetBoolean(SystemIntegrityAutoRepairValueName, true);

    public static void SetSystemIntegrityAutoRepairEnabled(bool value) =>
        SetBoolean(SystemIntegrityAutoRepairValueName, value);

    public static bool IsSystemTimeSafeguardEnabled() =>
        GetBoolean(SystemTimeSafeguardValueName, true);

    public static void SetSystemTimeSafeguardEnabled(bool value) =>
        SetBoolean(SystemTimeSafeguardValueName, value);

    public static string GetApprovedTimeZoneId() => GetString(ApprovedTimeZoneIdValueName);

    public static void SetApprovedTimeZoneId(string? value) => SetString(ApprovedTimeZoneIdValueName, value);

    public static bool IsChildProcessExecutionGuardEnabled() =>
        GetBoolean(ChildProcessExecutionGuardValueName, true);

    public static void SetChildProcessExecutionGuardEnabled(bool value) =>
        SetBoolean(ChildProcessExecutionGuardValueName, value);

    /// <summary>
    /// When no value of its own is stored, this follows the master flag, so a machine with only the
    /// master set to 1 reports this safeguard as on.
    /// </summary>
    public static bool IsChildHighRiskExecutableBlockEnabled() =>
        GetBoolean(ChildHighRiskExecutableBlockValueName, IsChildProcessExecutionGuardEnabled());

    public static void SetChildHighRiskExecutableBlockEnabled(bool value)
    {
        SetBoolean(ChildHighRiskExecutableBlockValueName, value);
        // Keeps the master flag equal to the OR of the three safeguards. Example: master is 1 and
        // none of the three are stored; SetChildHighRiskExecutableBlockEnabled(false) writes 0,
        // but the browser limit falls back to the master (still 1), so the master stays 1.
        SetChildProcessExecutionGuardEnabled(
            value || IsChildBrowserLimitEnabled() || IsChildUnknownPathExecutableBlockEnabled());
    }

    /// <summary>
    /// Fallback chain: the browser-limit value, then the non-Edge block value, then the master
    /// flag. The non-Edge value is only ever read here, because its setter writes the browser-limit
    /// value.
    /// </summary>
    public static bool IsChildBrowserLimitEnabled() =>
        GetBoolean(ChildBrowserLimitValueName, GetBoolean(ChildNonEdgeBrowserBlockValueName, IsChildProcessExecutionGuardEnabled()));

    public static void SetChildBrowserLimitEnabled(bool value)
    {
        SetBoolean(ChildBrowserLimitValueName, value);
        SetChildProcessExecutionGuardEnabled(
            value || IsChildHighRiskExecutableBlockEnabled() || IsChildUnknownPathExecutableBlockEnabled());
    }

    /// <summary>
    /// Alias kept in step with the browser limit: reads and writes go through the browser-limit
    /// methods.
    /// </summary>
    public static bool IsChildNonEdgeBrowserBlockEnabled() => IsChildBrowserLimitEnabled();

    public static void SetChildNonEdgeBrowserBlockEnabled(bool value) => SetChildBrowserLimitEnabled(value);

    /// <summary>
    /// Normalization runs on both read and write, so lists stored by other code come back in the
    /// same form.
    /// </summary>
    public static IReadOnlyList<string> GetChildAllowedBrowserIds() =>
        ChildBrowserLimitPolicy.NormalizeAllowedBrowserIds(GetList(ChildAllowedBrowserIdsValueName));

    public static void SetChildAllowedBrowserIds(IEnumerable<string> browserIds) =>
        SetList(ChildAllowedBrowserIdsValueName, ChildBrowserLimitPolicy.NormalizeAllowedBrowserIds(browserIds));

    /// <summary>
    /// Unlike the other two safeguards, this one defaults to false instead of following the master
    /// flag.
    /// </summary>
    public static bool IsChildUnknownPathExecutableBlockEnabled() =>
        GetBoolean(ChildUnknownPathExecutableBlockValueName, false);

    public static void SetChildUnknownPathExecutableBlockEnabled(bool value)
    {
        SetBoolean(ChildUnknownPathExecutableBlockValueName, value);
        SetChildProcessExecutionGuardEnabled(
            value || IsChildHighRiskExecutableBlockEnabled() || IsChildBrowserLimitEnabled());
    }

    /// <summary>
    /// Computed from the three safeguards rather than read from the master value, so it can differ
    /// from IsChildProcessExecutionGuardEnabled if the master was set directly.
    /// </summary>
    public static bool IsAnyChildProcessExecutionSafeguardEnabled() =>
        IsChildHighRiskExecutableBlockEnabled() || IsChildBrowserLimitEnabled() ||
        IsChildUnknownPathExecutableBlockEnabled();

    public static IReadOnlyList<string> GetCustomAllowedExecutablePaths() => MonitoringConfig.GetAllowedPathPrefixes();

    public static void SetCustomAllowedExecutablePaths(IEnumerable<string> paths) => MonitoringConfig.SetAllowedPathPrefixes(paths);

    public static IReadOnlyList<string> GetCustomBlockedExecutablePaths() => MonitoringConfig.GetBlockedPathPrefixes();

    public static void SetCustomBlockedExecutablePaths(IEnumerable<string> paths) => MonitoringConfig.SetBlockedPathPrefixes(paths);

    public static bool IsCompanionDebugCommandsEnabled() => MonitoringConfig.GetCompanionDebugCommandsEnabled();

    public static void SetCompanionDebugCommandsEnabled(bool value) => MonitoringConfig.SetCompanionDebugCommandsEnabled(value);

    public static bool IsRemoteEnabled() => GetBoolean(RemoteEnabledValueName, false);

    public static void SetRemoteEnabled(bool value) => SetBoolean(RemoteEnabledValueName, value);

    public static string GetRemoteApiBaseUrl() => GetString(RemoteApiBaseUrlValueName);

    public static void SetRemoteApiBaseUrl(string? value) => SetString(RemoteApiBaseUrlValueName, value);

    public static string GetRemoteParentEmail() => GetString(RemoteParentEmailValueName);

    public static void SetRemoteParentEmail(string? value) => SetString(RemoteParentEmailValueName, value);

    public static string GetRemoteDeviceName() => GetString(RemoteDeviceNameValueName);

    public static void SetRemoteDeviceName(string? value) => SetString(RemoteDeviceNameValueName, value);

    public static string GetRemoteDeviceId() => GetString(RemoteDeviceIdValueName);

    public static void SetRemoteDeviceId(string? value) => SetString(RemoteDeviceIdValueName, value);

    public static string GetRemotePublicKeyPem() => GetString(RemotePublicKeyPemValueName);

    public static void SetRemotePublicKeyPem(string? value) => SetString(RemotePublicKeyPemValueName, value);

    public static string GetRemoteCredentialProtected() => GetString(RemoteCredentialProtectedValueName);

    public static void SetRemoteCredentialProtected(string? value) => SetString(RemoteCredentialProtectedValueName, value);

    /// <summary>
    /// Stored as a string; see GetDateTimeOffset and SetDateTimeOffset for the format and the null
    /// cases.
    /// </summary>
    public static DateTimeOffset? GetRemoteLastReportAtUtc() => GetDateTimeOffset(RemoteLastReportAtUtcValueName);

    public static void SetRemoteLastReportAtUtc(DateTimeOffset? value) => SetDateTimeOffset(RemoteLastReportAtUtcValueName, value);

    public static string GetRemoteLastReportStatus() => GetString(RemoteLastReportStatusValueName);

    public static void SetRemoteLastReportStatus(string? value) => SetString(RemoteLastReportStatusValueName, value);

    public static string GetRemoteLastReportError() => GetString(RemoteLastReportErrorValueName);

    public static void SetRemoteLastReportError(string? value) => SetString(RemoteLastReportErrorValueName, value);

    public static string GetFamilySafetyServiceRegistryBaseline() => GetString(FamilySafetyServiceRegistryBaselineValueName);

    /// <summary>
    /// A blank or whitespace argument deletes the value, and the getter then returns an empty
    /// string.
    /// </summary>
    public static void SetFamilySafetyServiceRegistryBaseline(string value) =>
        SetString(FamilySafetyServiceRegistryBaselineValueName, value);

    /// <summary>
    /// The result is whatever WebGuardRegistrySettings.Read produces, not a direct read of the
    /// string the matching setter writes.
    /// </summary>
    public static string GetWebGuardExtensionId() => ReadWebGuardSettings().ExtensionId;

    public static void SetWebGuardExtensionId(string? value) => SetString(WebGuardExtensionIdValueName, value);

    public static string GetWebGuardUpdateUrl() => ReadWebGuardSettings().UpdateUrl;

    public static void SetWebGuardUpdateUrl(string? value) => SetString(WebGuardUpdateUrlValueName, value);

    public static string GetWebGuardNmhManifestDir() => ReadWebGuardSettings().ConfiguredNmhManifestDir;

    public static void SetWebGuardNmhManifestDir(string? value) => SetString(WebGuardNmhManifestDirValueName, value);

    public static string GetChromeCloudEnrollmentToken() => ReadWebGuardSettings().ChromeCloudEnrollmentToken;

    public static void SetChromeCloudEnrollmentToken(string? value) =>
        SetString(ChromeCloudEnrollmentTokenValueName, value);

    public static IReadOnlyList<string> GetWatchedAccounts() => GetList(WatchedAccountsValueName);

    public static void SetWatchedAccounts(IEnumerable<string> accounts)
    {
        SetList(WatchedAccountsValueName, accounts);
        // Re-syncs the startup script so it protects the list just stored.
        UpdateStartupRestoreSafetyScript();
    }

    /// <summary>
    /// Builds the manager from default options on each call. With tamper proofing on it rewrites
    /// the script and task for the current watched accounts; with it off it removes both.
    /// </summary>
    private static void UpdateStartupRestoreSafetyScript()
    {
        try
        {
            var manager = new StartupRestoreSafetyManager(new KeeperWindowsOptions());
            if (IsTamperProofingEnabled())
            {
                // Reads the list back from the registry, so the script gets the stored form, with
                // blanks and exact duplicates already removed by SetList.
                manager.UpdateScriptAndTask(GetWatchedAccounts());
            }
            else
            {
                manager.RemoveScriptAndTask();
            }
        }
        catch
        {
            // Best effort: if Windows denies task/registry writes, monitoring settings
            // should still remain usable.
        }
    }

    public static IReadOnlyList<string> GetWatchedAccountSids() => GetList(WatchedAccountSidsValueName);

    public static void SetWatchedAccountSids(IEnumerable<string> accountSids) =>
        SetList(WatchedAccountSidsValueName, accountSids);

    /// <summary>
    /// Nicknames and child ids share the "SID=value" entry format, so both are parsed by the same
    /// routine.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetWatchedAccountNicknames() =>
        RemoteSyncRegistryReader.ParseChildNicknames(GetList(WatchedAccountNicknamesValueName));

    public static void SetWatchedAccountNicknames(IEnumerable<KeyValuePair<string, string>> nicknames) =>
        SetList(WatchedAccountNicknamesValueName, BuildSidKeyedEntries(nicknames));

    public static IReadOnlyDictionary<string, string> GetWatchedAccountChildIds() =>
        RemoteSyncRegistryReader.ParseChildNicknames(GetList(WatchedAccountChildIdsValueName));

    public static void SetWatchedAccountChildIds(IEnumerable<KeyValuePair<string, string>> childIds) =>
        SetList(WatchedAccountChildIdsValueName, BuildSidKeyedEntries(childIds));

    /// <summary>
    /// Turns pairs into "SID=value" strings, trimming both sides and dropping a pair whose key or
    /// value is null or blank. Example: (" S-1-5-21-7 ", " Sam ") becomes "S-1-5-21-7=Sam", while
    /// ("S-1-5-21-7", "  ") is skipped. Two different values for one SID both survive SetList's
    /// Distinct, because it compares whole entries.
    /// </summary>
    private static List<string> BuildSidKeyedEntries(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        var entries = new List<string>();
        foreach (var pair in pairs)
        {
            var sid = pair.Key?.Trim();
            var value = pair.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(sid) && !string.IsNullOrWhiteSpace(value))
            {
                entries.Add($"{sid}={value}");
            }
        }

        return entries;
    }

    public static IReadOnlyList<string> GetProtectedAccounts() => GetList(ProtectedAccountsValueName);

    public static void SetProtectedAccounts(IEnumerable<string> accounts) => SetList(ProtectedAccountsValueName, accounts);

    /// <summary>
    /// Returns a REG_MULTI_SZ value as is, wraps a REG_SZ value in a one-item list, and returns an
    /// empty list for a missing key, a missing value, another value kind or any exception. Entries
    /// are not trimmed or filtered on read.
    /// </summary>
    private static IReadOnlyList<string> GetList(string valueName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<string>();
        }

        try
        {
            // Opened read-only; OpenSubKey returns null when the key does not exist, which the
            // null-conditional calls below handle.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            if (key?.GetValue(valueName) is string[] values)
            {
                return values;
            }

            if (key?.GetValue(valueName) is string single)
            {
                return new[] { single };
            }
        }
        catch
        {
        }

        return Array.Empty<string>();
    }

    private static void SetList(string valueName, IEnumerable<string> accounts)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Drops null or blank entries and exact duplicates before writing, keeping the first
        // occurrence in order. Entries are not trimmed, and Distinct uses case-sensitive string
        // equality, so " a", "a" and "A" are all kept.
        var values = accounts.Where(account => !string.IsNullOrWhiteSpace(account)).Distinct().ToArray();
        try
        {
            // CreateSubKey opens the key for writing and creates it first if it is missing.
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
            // An empty result deletes the value instead of writing an empty multi-string; either
            // way GetList returns an empty list.
            if (values.Length == 0)
            {
                key.DeleteValue(valueName, throwOnMissingValue: false);
                return;
            }

            key.SetValue(valueName, values, RegistryValueKind.MultiString);
        }
        catch
        {
        }
    }

    private static bool GetBoolean(string valueName, bool defaultValue)
    {
        if (!OperatingSystem.IsWindows())
        {
            return defaultValue;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            // Only a DWORD, which comes back as a boxed int, is recognized: any non-zero number is
            // true, and a string "1" or a QWORD falls through to the default.
            if (key?.GetValue(valueName) is int value)
            {
                return value != 0;
            }
        }
        catch
        {
        }

        return defaultValue;
    }

    private static void SetBoolean(string valueName, bool value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
            // Booleans are always written as DWORD 1 or 0, the form GetBoolean recognizes.
            key.SetValue(valueName, value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
        }
    }

    private static string GetString(string valueName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return string.Empty;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            // A missing key or value gives an empty string, so callers cannot tell an unset value
            // from an empty one.
            return key?.GetValue(valueName)?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void SetString(string valueName, string? value)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
            // Whitespace-only input counts as clearing the setting; anything else is stored
            // trimmed as REG_SZ.
            if (string.IsNullOrWhiteSpace(value))
            {
                key.DeleteValue(valueName, throwOnMissingValue: false);
                return;
            }

            key.SetValue(valueName, value.Trim(), RegistryValueKind.String);
        }
        catch
        {
        }
    }

    private static DateTimeOffset? GetDateTimeOffset(string valueName)
    {
        var value = GetString(valueName);
        // An empty or unparsable string gives null. A value written by SetDateTimeOffset ends in
        // "Z", so it parses back with a zero offset.
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Null becomes an empty string, which SetString turns into a delete. Converting to UtcDateTime
    /// keeps the instant but drops the original offset.
    /// </summary>
    private static void SetDateTimeOffset(string valueName, DateTimeOffset? value) =>
        SetString(valueName, value?.UtcDateTime.ToString("O") ?? string.Empty);
}
