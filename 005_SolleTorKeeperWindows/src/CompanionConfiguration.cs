/*
 * Keeps the keeper's settings as values under one HKLM key, with typed get/set pairs that all go
 * through a few private helpers for DWORD flags, strings, multi-string lists and round-trip
 * timestamps. Reads fall back to a default or an empty result, and writes give up silently when
 * the registry throws, so callers never see registry exceptions. Several setters also update
 * derived state: the setup, tamper-proofing and watched-account setters refresh the startup
 * restore script, and each child process safeguard setter rewrites the umbrella execution guard
 * flag. Executable path prefixes and debug commands go through the monitoring facade, and web
 * guard values are read through WebGuardRegistrySettings but written here. Off Windows, booleans
 * read and write OffWindowsStore, strings are only read from it, and list reads return empty.
 */
using SolleTor.Configuration.Abstractions;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

public static class CompanionConfiguration
{
    /// <summary>
    /// Every value this class reads or writes through its private helpers lives under this single
    /// HKLM key, so writes need rights to HKLM; a failed write is dropped without notice.
    /// </summary>
    private const string RegistryKeyPath = @"SOFTWARE\SolleTor\KeeperRS";
    private const string WatchedAccountsValueName = "WatchedAccounts";
    private const string ProtectedAccountsValueName = "ProtectedAccounts";
    private const string TamperProofingEnabledValueName = "TamperProofingEnabled";
    private const string SetupCompletedValueName = "SetupCompleted";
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
    /// <summary>
    /// Path prefix lists and the debug-command flag are read and written through this facade, not
    /// through the private registry helpers below.
    /// </summary>
    private static readonly MonitoringConfigurationFacade MonitoringConfig = new();

    /// <summary>
    /// Used only to read the web guard settings; the matching setters write through SetString
    /// instead.
    /// </summary>
    private static readonly IRegistryStore WebGuardRegistry = new HklmRegistryStore();

    /// <summary>
    /// Off Windows there is no HKLM; the tests hand in the store the on/off settings keep there
    /// and the text settings are read from.
    /// </summary>
    internal static IRegistryStore? OffWindowsStore { get; set; }

    private static WebGuardRegistrySettings ReadWebGuardSettings()
        => WebGuardRegistrySettings.Read(WebGuardRegistry);

    private const string FamilySafetyServiceRegistryBaselineValueName = "FamilySafetyServiceRegistryBaseline";
    private const string WebGuardExtensionIdValueName = "WebGuardExtensionId";
    private const string WebGuardUpdateUrlValueName = "WebGuardUpdateUrl";
    private const string WebGuardNmhManifestDirValueName = "WebGuardNmhManifestDir";
    private const string ChromeCloudEnrollmentTokenValueName = "ChromeCloudEnrollmentToken";

    /// <summary>
    /// An absent or non-DWORD value counts as enabled.
    /// </summary>
    public static bool IsTamperProofingEnabled()
        => GetBoolean(TamperProofingEnabledValueName, defaultValue: true);

    public static void SetTamperProofingEnabled(bool value)
    {
        // The flag is written before the script refresh because UpdateStartupRestoreSafetyScript
        // rereads it through AreSafeguardsActive.
        SetBoolean(TamperProofingEnabledValueName, value);
        UpdateStartupRestoreSafetyScript();
    }

    // Setup is considered complete when the value is explicitly "1" (written by SetSetupCompleted(true)
    // at the end of the wizard), or, when the value is absent, when any account is watched.
    // An explicit "0" means the user was sent back to setup after reset,
    // so safeguards must NOT throttle even with accounts watched.
    internal static bool EvaluateSetupCompleted(bool? explicitFlag, int watchedAccountCount, int watchedSidCount)
    {
        // For example, no flag with 0 accounts and 2 SIDs gives true, while an explicit false with
        // 3 watched accounts still gives false.
        return explicitFlag ?? (watchedAccountCount > 0 || watchedSidCount > 0);
    }

    /// <summary>
    /// Each call rereads the flag and both watched lists from the registry.
    /// </summary>
    public static bool IsSetupCompleted()
        => EvaluateSetupCompleted(
            GetOptionalBoolean(SetupCompletedValueName),
            GetWatchedAccounts().Count,
            GetWatchedAccountSids().Count);

    public static void SetSetupCompleted(bool value)
    {
        SetBoolean(SetupCompletedValueName, value);
        UpdateStartupRestoreSafetyScript();
    }

    /// <summary>Removes the explicit SetupCompleted marker (used when a reset forces the wizard again).</summary>
    public static void ClearExplicitSetupCompleted()
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            // A missing key yields null and nothing is deleted; access errors are swallowed, so
            // the call never throws.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: true);
            key?.DeleteValue(SetupCompletedValueName, throwOnMissingValue: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// For example, setup done and tamper-proofing on but a pause lease active gives false.
    /// </summary>
    public static bool EvaluateSafeguardsActive(bool setupCompleted, bool tamperProofingEnabled, bool setupPauseActive)
    {
        return setupCompleted && tamperProofingEnabled && !setupPauseActive;
    }

    /// <summary>True while the wizard's setup pause lease is active.</summary>
    public static bool IsSetupPauseActive(DateTimeOffset? nowUtc = null)
    {
        // With no recorded lease, the pause is inactive.
        var lease = WindowsSetupHandoffRegistryStore.Default.Read();
        return lease is not null && lease.IsActiveAt(nowUtc ?? DateTimeOffset.UtcNow);
    }

    /// <summary>Safeguards may only run after setup completes, tamper-proofing is on and no setup pause is active.</summary>
    public static bool AreSafeguardsActive()
        => EvaluateSafeguardsActive(IsSetupCompleted(), IsTamperProofingEnabled(), IsSetupPauseActive());

    public static bool IsChildAdminPreventionEnabled()
        => GetBoolean(ChildAdminPreventionValueName, defaultValue: true);

    public static void SetChildAdminPreventionEnabled(bool value)
        => SetBoolean(ChildAdminPreventionValueName, value);

    public static IReadOnlyList<string> GetApprovedAdminAccountSids()
        => GetList(ApprovedAdminAccountSidsValueName);

    public static void SetApprovedAdminAccountSids(IEnumerable<string> sids)
        => SetList(ApprovedAdminAccountSidsValueName, sids);

    public static bool IsServiceAutoStartEnforcementEnabled()
        => GetBoolean(ServiceAutoStartEnforcementValueName, defaultValue: false);

    public static void SetServiceAutoStartEnforcementEnabled(bool value)
        => SetBoolean(ServiceAutoStartEnforcementValueName, value);

    public static bool IsSystemIntegrityAutoRepairEnabled()
        => GetBoolean(SystemIntegrityAutoRepairValueName, defaultValue: true);
    public static void SetSystemIntegrityAutoRepairEnabled(bool value) => SetBoolean(SystemIntegrityAutoRepairValueName, value);
    public static bool IsSystemTimeSafeguardEnabled() => GetBoolean(SystemTimeSafeguardValueName, defaultValue: true);
    public static void SetSystemTimeSafeguardEnabled(bool value) => SetBoolean(SystemTimeSafeguardValueName, value);
    public static string GetApprovedTimeZoneId() => GetString(ApprovedTimeZoneIdValueName);
    public static void SetApprovedTimeZoneId(string value) => SetString(ApprovedTimeZoneIdValueName, value);
    /// <summary>
    /// This is the umbrella flag; the high-risk and browser-limit getters use it as their default,
    /// and each sub-flag setter rewrites it.
    /// </summary>
    public static bool IsChildProcessExecutionGuardEnabled()
        => GetBoolean(ChildProcessExecutionGuardValueName, defaultValue: true);
    public static void SetChildProcessExecutionGuardEnabled(bool value)
        => SetBoolean(ChildProcessExecutionGuardValueName, value);
    /// <summary>
    /// With no stored value of its own, this flag follows the umbrella guard flag.
    /// </summary>
    public static bool IsChildHighRiskExecutableBlockEnabled()
        => GetBoolean(ChildHighRiskExecutableBlockValueName, IsChildProcessExecutionGuardEnabled());
    public static void SetChildHighRiskExecutableBlockEnabled(bool value)
    {
        SetBoolean(ChildHighRiskExecutableBlockValueName, value);
        // The umbrella becomes the OR of all three sub-flags. Clearing high-risk blocking while
        // the browser-limit value is absent leaves the umbrella on, because the browser limit then
        // falls back to the still-true umbrella.
        SetChildProcessExecutionGuardEnabled(value || IsChildBrowserLimitEnabled() || IsChildUnknownPathExecutableBlockEnabled());
    }
    public static bool IsChildBrowserLimitEnabled()
        => GetBoolean(ChildBrowserLimitValueName, GetBoolean(ChildNonEdgeBrowserBlockValueName, IsChildProcessExecutionGuardEnabled()));
    public static void SetChildBrowserLimitEnabled(bool value)
    {
        SetBoolean(ChildBrowserLimitValueName, value);
        SetChildProcessExecutionGuardEnabled(value || IsChildHighRiskExecutableBlockEnabled() || IsChildUnknownPathExecutableBlockEnabled());
    }
    /// <summary>
    /// Both the getter and setter are aliases; setting through them writes
    /// ChildBrowserLimitEnabled, never the ChildNonEdgeBrowserBlock value.
    /// </summary>
    public static bool IsChildNonEdgeBrowserBlockEnabled() => IsChildBrowserLimitEnabled();
    public static void SetChildNonEdgeBrowserBlockEnabled(bool value) => SetChildBrowserLimitEnabled(value);
    /// <summary>
    /// The IDs are normalized on read as well as on write, so values stored by other means still
    /// come back in the policy's form.
    /// </summary>
    public static IReadOnlyList<string> GetChildAllowedBrowserIds()
        => ChildBrowserLimitPolicy.NormalizeAllowedBrowserIds(GetList(ChildAllowedBrowserIdsValueName));
    public static void SetChildAllowedBrowserIds(IEnumerable<string> browserIds)
        => SetList(ChildAllowedBrowserIdsValueName, ChildBrowserLimitPolicy.NormalizeAllowedBrowserIds(browserIds));
    /// <summary>
    /// Unlike the other two sub-flags, this one defaults to off and does not follow the umbrella
    /// flag.
    /// </summary>
    public static bool IsChildUnknownPathExecutableBlockEnabled()
        => GetBoolean(ChildUnknownPathExecutableBlockValueName, defaultValue: false);
    public static void SetChildUnknownPathExecutableBlockEnabled(bool value)
    {
        SetBoolean(ChildUnknownPathExecutableBlockValueName, value);
        SetChildProcessExecutionGuardEnabled(value || IsChildHighRiskExecutableBlockEnabled() || IsChildBrowserLimitEnabled());
    }
    /// <summary>
    /// Computed from the three sub-flags rather than the stored umbrella value, though two of those
    /// sub-flags default to the umbrella when they are absent.
    /// </summary>
    public static bool IsAnyChildProcessExecutionSafeguardEnabled()
        => IsChildHighRiskExecutableBlockEnabled() || IsChildBrowserLimitEnabled() || IsChildUnknownPathExecutableBlockEnabled();
    public static IReadOnlyList<string> GetCustomAllowedExecutablePaths()
    {
        return MonitoringConfig.GetAllowedPathPrefixes();
    }
    public static void SetCustomAllowedExecutablePaths(IEnumerable<string> paths)
        => MonitoringConfig.SetAllowedPathPrefixes(paths);
    public static IReadOnlyList<string> GetCustomBlockedExecutablePaths()
    {
        return MonitoringConfig.GetBlockedPathPrefixes();
    }
    public static void SetCustomBlockedExecutablePaths(IEnumerable<string> paths)
        => MonitoringConfig.SetBlockedPathPrefixes(paths);
    public static bool IsCompanionDebugCommandsEnabled()
        => MonitoringConfig.GetCompanionDebugCommandsEnabled();
    public static void SetCompanionDebugCommandsEnabled(bool value)
        => MonitoringConfig.SetCompanionDebugCommandsEnabled(value);
    /// <summary>
    /// Remote settings are plain strings; passing a blank value deletes the stored one.
    /// </summary>
    public static bool IsRemoteEnabled() => GetBoolean(RemoteEnabledValueName, defaultValue: false);
    public static void SetRemoteEnabled(bool value) => SetBoolean(RemoteEnabledValueName, value);
    public static string GetRemoteApiBaseUrl() => GetString(RemoteApiBaseUrlValueName);
    public static void SetRemoteApiBaseUrl(string value) => SetString(RemoteApiBaseUrlValueName, value);
    public static string GetRemoteParentEmail() => GetString(RemoteParentEmailValueName);
    public static void SetRemoteParentEmail(string value) => SetString(RemoteParentEmailValueName, value);
    public static string GetRemoteDeviceName() => GetString(RemoteDeviceNameValueName);
    public static void SetRemoteDeviceName(string value) => SetString(RemoteDeviceNameValueName, value);
    public static string GetRemoteDeviceId() => GetString(RemoteDeviceIdValueName);
    public static void SetRemoteDeviceId(string value) => SetString(RemoteDeviceIdValueName, value);
    public static string GetRemotePublicKeyPem() => GetString(RemotePublicKeyPemValueName);
    public static void SetRemotePublicKeyPem(string value) => SetString(RemotePublicKeyPemValueName, value);
    public static string GetRemoteCredentialProtected() => GetString(RemoteCredentialProtectedValueName);
    public static void SetRemoteCredentialProtected(string value) => SetString(RemoteCredentialProtectedValueName, value);
    /// <summary>
    /// Yields null when the stored text is missing or does not parse.
    /// </summary>
    public static DateTimeOffset? GetRemoteLastReportAtUtc() => GetDateTimeOffset(RemoteLastReportAtUtcValueName);
    public static void SetRemoteLastReportAtUtc(DateTimeOffset? value) => SetDateTimeOffset(RemoteLastReportAtUtcValueName, value);
    public static string GetRemoteLastReportStatus() => GetString(RemoteLastReportStatusValueName);
    public static void SetRemoteLastReportStatus(string value) => SetString(RemoteLastReportStatusValueName, value);
    public static string GetRemoteLastReportError() => GetString(RemoteLastReportErrorValueName);
    public static void SetRemoteLastReportError(string value) => SetString(RemoteLastReportErrorValueName, value);
    public static string GetFamilySafetyServiceRegistryBaseline()
        => GetString(FamilySafetyServiceRegistryBaselineValueName);

    public static void SetFamilySafetyServiceRegistryBaseline(string value)
        => SetString(FamilySafetyServiceRegistryBaselineValueName, value);
    /// <summary>
    /// Each web guard getter reads through WebGuardRegistrySettings, so the result is whatever that
    /// type derives; the setters store the trimmed text directly.
    /// </summary>
    public static string GetWebGuardExtensionId()
        => ReadWebGuardSettings().ExtensionId;
    public static void SetWebGuardExtensionId(string value) => SetString(WebGuardExtensionIdValueName, value);
    public static string GetWebGuardUpdateUrl()
        => ReadWebGuardSettings().UpdateUrl;
    public static void SetWebGuardUpdateUrl(string value) => SetString(WebGuardUpdateUrlValueName, value);
    public static string GetWebGuardNmhManifestDir()
        => ReadWebGuardSettings().ConfiguredNmhManifestDir;
    public static void SetWebGuardNmhManifestDir(string value) => SetString(WebGuardNmhManifestDirValueName, value);
    public static string GetChromeCloudEnrollmentToken()
        => ReadWebGuardSettings().ChromeCloudEnrollmentToken;
    public static void SetChromeCloudEnrollmentToken(string value) => SetString(ChromeCloudEnrollmentTokenValueName, value);

    public static IReadOnlyList<string> GetWatchedAccounts()
        => GetList(WatchedAccountsValueName);

    public static void SetWatchedAccounts(IEnumerable<string> accounts)
    {
        // Watched accounts feed IsSetupCompleted when no explicit flag exists, so this write can
        // turn safeguards on or off before the script refresh.
        SetList(WatchedAccountsValueName, accounts);
        UpdateStartupRestoreSafetyScript();
    }

    /// <summary>
    /// Rebuilds the startup restore script and task from the watched accounts while safeguards are
    /// active, and removes both otherwise. Any failure is swallowed so the calling setters never
    /// throw.
    /// </summary>
    private static void UpdateStartupRestoreSafetyScript()
    {
        try
        {
            var manager = new StartupRestoreSafetyManager(new KeeperWindowsOptions());
            if (AreSafeguardsActive())
                manager.UpdateScriptAndTask(GetWatchedAccounts());
            else
                manager.RemoveScriptAndTask();
        }
        catch
        {
        }
    }

    public static IReadOnlyList<string> GetWatchedAccountSids()
        => GetList(WatchedAccountSidsValueName);

    public static void SetWatchedAccountSids(IEnumerable<string> accountSids)
        => SetList(WatchedAccountSidsValueName, accountSids);

    /// <summary>
    /// Entries are stored as "sid=value" strings, and the same parser reads both the nickname list
    /// and the child ID list.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GetWatchedAccountNicknames()
        => RemoteSyncRegistryReader.ParseChildNicknames(GetList(WatchedAccountNicknamesValueName));

    public static void SetWatchedAccountNicknames(IEnumerable<KeyValuePair<string, string>> nicknames)
        => SetList(WatchedAccountNicknamesValueName, BuildSidKeyedEntries(nicknames));

    public static IReadOnlyDictionary<string, string> GetWatchedAccountChildIds()
        => RemoteSyncRegistryReader.ParseChildNicknames(GetList(WatchedAccountChildIdsValueName));

    public static void SetWatchedAccountChildIds(IEnumerable<KeyValuePair<string, string>> childIds)
        => SetList(WatchedAccountChildIdsValueName, BuildSidKeyedEntries(childIds));

    /// <summary>
    /// Trims both sides and skips a pair where either side is blank. For example (" S-1-5-21-7 ", "
    /// Kid ") becomes "S-1-5-21-7=Kid". Repeated SIDs are kept here; SetList only drops exact
    /// duplicate strings.
    /// </summary>
    private static List<string> BuildSidKeyedEntries(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        var entries = new List<string>();
        foreach (var pair in pairs)
        {
            var sid = pair.Key?.Trim();
            var value = pair.Value?.Trim();
            if (string.IsNullOrWhiteSpace(sid) || string.IsNullOrWhiteSpace(value)) continue;
            entries.Add(sid + "=" + value);
        }
        return entries;
    }

    public static IReadOnlyList<string> GetProtectedAccounts()
        => GetList(ProtectedAccountsValueName);

    public static void SetProtectedAccounts(IEnumerable<string> accounts)
        => SetList(ProtectedAccountsValueName, accounts);

    /// <summary>
    /// Off Windows this always returns empty, even when OffWindowsStore is set.
    /// </summary>
    private static IReadOnlyList<string> GetList(string valueName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<string>();
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            // A multi-string value comes back as is, without trimming.
            if (key?.GetValue(valueName) is string[] values)
            {
                return values;
            }

            // A single string value is wrapped as a one-item list; any other value kind yields an
            // empty list.
            if (key?.GetValue(valueName) is string value)
            {
                return [value];
            }
        }
        catch
        {
        }

        return Array.Empty<string>();
    }

    private static void SetList(string valueName, IEnumerable<string> values)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Drops blank entries and exact duplicates (case-sensitive), keeping first-occurrence
        // order but not trimming. For example ["a", " ", "a", "A"] becomes ["a", "A"].
        var normalized = values
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct()
            .ToArray();

        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
            // An empty result deletes the value rather than storing an empty multi-string; GetList
            // then returns empty either way.
            if (normalized.Length == 0)
            {
                key.DeleteValue(valueName, throwOnMissingValue: false);
            }
            else
            {
                key.SetValue(valueName, normalized, RegistryValueKind.MultiString);
            }
        }
        catch
        {
        }
    }

    private static bool? GetOptionalBoolean(string valueName)
    {
        if (!OperatingSystem.IsWindows())
            return OffWindowsStore?.ReadDword(RegistryKeyPath, valueName) is int stored ? stored != 0 : null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            // Only a DWORD counts. A string such as "1" or a QWORD is treated as absent and
            // returns null.
            if (key?.GetValue(valueName) is int value)
                return value != 0;
        }
        catch
        {
        }

        return null;
    }

    private static bool GetBoolean(string valueName, bool defaultValue)
        => GetOptionalBoolean(valueName) ?? defaultValue;

    private static void SetBoolean(string valueName, bool value)
    {
        if (!OperatingSystem.IsWindows())
        {
            // With no OffWindowsStore the write is dropped.
            OffWindowsStore?.WriteDword(RegistryKeyPath, valueName, value ? 1 : 0);
            return;
        }

        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
            key.SetValue(valueName, value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Never returns null: a missing key or value, an error, or no off-Windows store all give an
    /// empty string.
    /// </summary>
    private static string GetString(string valueName)
    {
        if (!OperatingSystem.IsWindows())
            return OffWindowsStore?.ReadString(RegistryKeyPath, valueName) ?? string.Empty;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            // Values of other kinds are turned into text with ToString; for example, a DWORD of 5
            // becomes "5".
            var value = key?.GetValue(valueName)?.ToString();
            return value ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Off Windows nothing is written, although GetString still reads OffWindowsStore there.
    /// </summary>
    private static void SetString(string valueName, string value)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
            // A blank value removes the stored value instead of saving whitespace; other values
            // are trimmed before being stored.
            if (string.IsNullOrWhiteSpace(value))
                key.DeleteValue(valueName, throwOnMissingValue: false);
            else
                key.SetValue(valueName, value.Trim(), RegistryValueKind.String);
        }
        catch
        {
        }
    }

    private static DateTimeOffset? GetDateTimeOffset(string valueName)
        => DateTimeOffset.TryParse(GetString(valueName), out var value) ? value : null;

    /// <summary>
    /// Stores the time converted to UTC in the round-trip "O" format; null becomes an empty string,
    /// which deletes the value through SetString.
    /// </summary>
    private static void SetDateTimeOffset(string valueName, DateTimeOffset? value)
        => SetString(valueName, value?.UtcDateTime.ToString("O") ?? string.Empty);
}
