/*
 * Runs a fixed sequence of eighteen integrity checks on the Windows install and collects one
 * finding per check plus a list of suggested repairs. Check calls Inspect once per key in a set
 * order; Inspect dispatches to a matching Is...Satisfied method, records Pass or Fail, and turns
 * any thrown exception into a Fail finding that carries the exception message. Most check methods
 * append to a shared repair list through GetAuthRepairActions, which expands one repair name into
 * several check/repair pairs, so the list can hold duplicates. Several checks share
 * Describe...Failure helpers, where a non-null string means failure; the Is...Satisfied wrappers
 * discard that string. AllPass reruns every check and reads only the findings.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

internal static class KeeperSafeguardChecker
{
    /// <summary>
    /// Nothing is cached, so every call reads the registry, services, file system and ACLs again,
    /// and the authorization check calls the remote service.
    /// </summary>
    public static KeeperSafeguardReport Check()
    {
        // Both lists are shared by every check; repair actions are appended in the order the
        // failures are found.
        var findings = new List<KeeperSafeguardFinding>();
        var repairActions = new List<KeeperSafeguardRepairAction>();

        // The order of these calls, not the order of the switch in Inspect, fixes the order of
        // findings in the report.
        Inspect(KeeperSafeguardKeys.AuthorizationProtocol, findings, repairActions);
        Inspect(KeeperSafeguardKeys.RegistryAccess, findings, repairActions);
        Inspect(KeeperSafeguardKeys.ServiceDependencies, findings, repairActions);
        Inspect(KeeperSafeguardKeys.AccessDenied, findings, repairActions);
        Inspect(KeeperSafeguardKeys.SystemServices, findings, repairActions);
        Inspect(KeeperSafeguardKeys.RegistryRunValue, findings, repairActions);
        Inspect(KeeperSafeguardKeys.RegistryProtectionDisabling, findings, repairActions);
        Inspect(KeeperSafeguardKeys.ServiceLogonConfiguration, findings, repairActions);
        Inspect(KeeperSafeguardKeys.SystemProcessIntegrity, findings, repairActions);
        Inspect(KeeperSafeguardKeys.StartupIntegrity, findings, repairActions);
        Inspect(KeeperSafeguardKeys.StartupTargetProtection, findings, repairActions);
        Inspect(KeeperSafeguardKeys.InstallIntegrity, findings, repairActions);
        Inspect(KeeperSafeguardKeys.RuntimeInstallIntegrity, findings, repairActions);
        Inspect(KeeperSafeguardKeys.ExecutableIntegrity, findings, repairActions);
        Inspect(KeeperSafeguardKeys.RecoveryChannel, findings, repairActions);
        Inspect(KeeperSafeguardKeys.ProductVersion, findings, repairActions);
        Inspect(KeeperSafeguardKeys.ProductImpact, findings, repairActions);
        Inspect(KeeperSafeguardKeys.WriteAccess, findings, repairActions);

        return new KeeperSafeguardReport(findings, repairActions);
    }

    public static bool AllPass()
    {
        // Runs a full Check and ignores its repair actions.
        var report = Check();
        // The comparison with Pass ignores case; an empty findings list would give true, but Check
        // always adds eighteen findings.
        return report.Findings.All(finding => string.Equals(finding.Status, KeeperSafeguardStatuses.Pass, StringComparison.OrdinalIgnoreCase));
    }

    private static void Inspect(
        string check,
        List<KeeperSafeguardFinding> findings,
        List<KeeperSafeguardRepairAction> repairActions)
    {
        try
        {
            // A key with no arm falls through to true and is recorded as Pass.
            bool satisfied = check switch
            {
                KeeperSafeguardKeys.AuthorizationProtocol => IsAuthorizationProtocolSatisfied(repairActions),
                KeeperSafeguardKeys.SystemServices => IsSystemServicesSatisfied(repairActions),
                KeeperSafeguardKeys.RegistryAccess => IsRegistryAccessSatisfied(repairActions),
                KeeperSafeguardKeys.RegistryRunValue => IsRegistryRunValueSatisfied(repairActions),
                KeeperSafeguardKeys.RegistryProtectionDisabling => IsRegistryProtectionDisablingSatisfied(repairActions),
                KeeperSafeguardKeys.ServiceLogonConfiguration => IsServiceLogonConfigurationSatisfied(repairActions),
                KeeperSafeguardKeys.ServiceDependencies => IsServiceDependenciesSatisfied(repairActions),
                KeeperSafeguardKeys.SystemProcessIntegrity => IsSystemProcessIntegritySatisfied(repairActions),
                KeeperSafeguardKeys.StartupIntegrity => IsStartupIntegritySatisfied(repairActions),
                KeeperSafeguardKeys.StartupTargetProtection => IsStartupTargetProtectionSatisfied(repairActions),
                KeeperSafeguardKeys.InstallIntegrity => IsInstallIntegritySatisfied(repairActions),
                KeeperSafeguardKeys.RuntimeInstallIntegrity => IsRuntimeInstallIntegritySatisfied(repairActions),
                KeeperSafeguardKeys.ExecutableIntegrity => IsExecutableIntegritySatisfied(repairActions),
                KeeperSafeguardKeys.RecoveryChannel => IsRecoveryChannelSatisfied(repairActions),
                KeeperSafeguardKeys.ProductVersion => IsProductVersionSatisfied(),
                KeeperSafeguardKeys.ProductImpact => IsProductImpactSatisfied(repairActions),
                KeeperSafeguardKeys.AccessDenied => IsAccessDeniedSatisfied(repairActions),
                KeeperSafeguardKeys.WriteAccess => IsWriteAccessSatisfied(repairActions),
                _ => true
            };

            findings.Add(new KeeperSafeguardFinding(check, satisfied ? KeeperSafeguardStatuses.Pass : KeeperSafeguardStatuses.Fail));
        }
        catch (Exception ex)
        {
            // A thrown exception becomes Fail with its message as Detail; repair actions the check
            // added before throwing stay in the list.
            findings.Add(new KeeperSafeguardFinding(check, KeeperSafeguardStatuses.Fail, ex.Message));
        }
    }

    /// <summary>
    /// Unlike the other checks, this one adds single Resume actions directly instead of expanding
    /// them through GetAuthRepairActions. Advanced mode asks the pair-check endpoint, Simple mode
    /// downloads the child policy, and any other mode fails at once.
    /// </summary>
    private static bool IsAuthorizationProtocolSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        KeeperRemoteAuthMode mode = KeeperRemoteConfiguration.GetAuthMode();
        if (mode == KeeperRemoteAuthMode.Advanced)
        {
            // A paused enrollment fails before any network call is made.
            if (KeeperRemoteConfiguration.IsRemoteEnrollmentPaused())
            {
                repairActions.Add(new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.Resume));
                return false;
            }

            string advancedParentAccessToken = KeeperRemoteConfiguration.GetActiveParentAccessToken();
            string advancedDeviceToken = KeeperRemoteConfiguration.GetDeviceToken();
            if (string.IsNullOrWhiteSpace(advancedParentAccessToken) || string.IsNullOrWhiteSpace(advancedDeviceToken))
            {
                // With either token blank there is nothing to verify remotely, so the check
                // passes.
                return true;
            }

            try
            {
                // Blocks synchronously on the async call; any exception, network or otherwise,
                // lands in the catch below and fails with Resume.
                var pairStatus = KeeperRemoteClient.CheckPairDevice(
                    new KeeperRemotePairCheckRequest(advancedParentAccessToken, advancedDeviceToken))
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();
                // A paused pair fails without adding a repair action, unlike every other failing
                // path in this method.
                return !pairStatus.Paused;
            }
            catch
            {
                repairActions.Add(new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.Resume));
                return false;
            }
        }

        // Any mode other than Advanced and Simple, such as Pending, fails with Resume.
        if (mode != KeeperRemoteAuthMode.Simple)
        {
            repairActions.Add(new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.Resume));
            return false;
        }

        if (KeeperRemoteConfiguration.IsRemoteEnrollmentPaused())
        {
            repairActions.Add(new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.Resume));
            return false;
        }

        string parentAccessToken = KeeperRemoteConfiguration.GetActiveParentAccessToken();
        string deviceToken = KeeperRemoteConfiguration.GetDeviceToken();
        if (string.IsNullOrWhiteSpace(parentAccessToken) || string.IsNullOrWhiteSpace(deviceToken))
        {
            return true;
        }

        try
        {
            // Requests the policy for this one device token, authorized with the parent token.
            var bundle = KeeperRemoteClient.GetChildPolicy(
                new Dictionary<string, string>
                {
                    [KeeperRemoteConfigurationKeys.DeviceToken] = deviceToken
                },
                parentAccessToken).ConfigureAwait(false).GetAwaiter().GetResult();
            // Passes only if the returned Devices map holds this device token and its State equals
            // "paired" ignoring case; a missing entry or any other state fails.
            if (!bundle.Devices.TryGetValue(deviceToken, out var policy) || !string.Equals(policy.State, "paired", StringComparison.OrdinalIgnoreCase))
            {
                repairActions.Add(new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.Resume));
                return false;
            }

            return true;
        }
        catch
        {
            repairActions.Add(new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.Resume));
            return false;
        }
    }

    private static bool IsSystemServicesSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        // On other platforms this fails with the ServicesRunning repair set; on Windows the result
        // comes from DescribeSystemServicesFailure.
        if (!OperatingSystem.IsWindows())
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
            return false;
        }

        return DescribeSystemServicesFailure(repairActions) is null;
    }

    /// <summary>
    /// Runs the same service walk as SystemServices, so the two keys normally pass or fail
    /// together, and each failure adds the ServicesRunning repairs again.
    /// </summary>
    private static bool IsServiceDependenciesSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        return DescribeSystemServicesFailure(repairActions) is null;
    }

    /// <summary>
    /// Runs the same registry test as WriteAccess, so the two findings normally agree.
    /// </summary>
    private static bool IsRegistryAccessSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        return DescribeSecureRegistryStateFailure(repairActions) is null;
    }

    /// <summary>
    /// First checks that the HKLM Run value is a string whose target resolves to the executable in
    /// AppContext.BaseDirectory, then opens the key for writing and requires
    /// EnsureQuotedStartupValue to return true for that same path.
    /// </summary>
    private static bool IsRegistryRunValueSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        using RegistryKey? runKey = Registry.LocalMachine.OpenSubKey(KeeperRunRegistry.RunKeyPath);
        object? value = runKey?.GetValue(KeeperRunRegistry.RunValueName);
        string? configured = value as string;
        // A missing key, a non-string value, a value ExtractPathFromCommand cannot parse, or a
        // different target all fail with the RecoveryLaunch repairs.
        if (value is not string || !KeeperPath.PathsEqual(ExtractPathFromCommand(configured), Path.Combine(AppContext.BaseDirectory, KeeperInstall.ExecutableFileName)))
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
            return false;
        }
        using RegistryKey? writableRunKey = Registry.LocalMachine.OpenSubKey(KeeperRunRegistry.RunKeyPath, writable: true);
        // This step needs write access to HKLM, so it runs only after the read-only comparison has
        // passed.
        if (writableRunKey is null || !KeeperRunRegistry.EnsureQuotedStartupValue(writableRunKey, Path.Combine(AppContext.BaseDirectory, KeeperInstall.ExecutableFileName)))
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fails only when the machine policy value named by SystemDisableRegistryToolsValueName reads
    /// as the int 1; a missing key, any other value or type, or a non-Windows platform passes.
    /// </summary>
    private static bool IsRegistryProtectionDisablingSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        if (OperatingSystem.IsWindows())
        {
            using RegistryKey? policyKey = Registry.LocalMachine.OpenSubKey(KeeperRegistryProtection.SystemPolicyPath);
            if (policyKey?.GetValue(KeeperRegistryProtection.SystemDisableRegistryToolsValueName) is int disableRegistryTools && disableRegistryTools == 1)
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RegistryAccess));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks every auxiliary service and then the background service; the first mismatch or
    /// exception ends the loop with the SecureStartup repairs.
    /// </summary>
    private static bool IsServiceLogonConfigurationSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        // Append adds the background service last without changing the AuxiliaryServices sequence.
        foreach (var service in KeeperRemoteServices.AuxiliaryServices.Append(KeeperRemoteServices.BackgroundService))
        {
            try
            {
                if (!KeeperSecureStartup.ServiceLogonConfigurationMatches(service.Executable))
                {
                    repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.SecureStartup));
                    return false;
                }
            }
            catch
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.SecureStartup));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Any running process with the background service's name whose main module is not a protected
    /// authorized executable fails the check. If no such process is running the check passes, so it
    /// does not require the service to be up.
    /// </summary>
    private static bool IsSystemProcessIntegritySatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        if (!OperatingSystem.IsWindows())
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
            return false;
        }

        // Process names exclude the extension, so the .exe suffix is removed ignoring case; for
        // example "svc.exe" becomes "svc".
        foreach (var process in Process.GetProcessesByName(KeeperRemoteServices.BackgroundServiceExecutable.Replace(".exe", string.Empty, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // A process whose module path is null or empty is skipped, as is one whose path
                // passes the protection test.
                if (process.MainModule?.FileName is not { Length: > 0 } path || KeeperSecureStartup.IsProtectedAuthorizedExecutable(path))
                {
                    continue;
                }
            }
            catch
            {
                // Reading MainModule can throw, for example when access is denied, and that counts
                // as a failure.
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
                return false;
            }

            // Reached only for a process with a readable path that is not protected and
            // authorized.
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Passes only when the Run value target equals the executable in the install directory if the
    /// process started with the recovery-mode argument, or in AppContext.BaseDirectory otherwise. A
    /// missing or unparsable value, a mismatch or an exception all fail with the RecoveryLaunch
    /// repairs.
    /// </summary>
    private static bool IsStartupIntegritySatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        if (!OperatingSystem.IsWindows())
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
            return false;
        }

        try
        {
            using RegistryKey? runKey = Registry.LocalMachine.OpenSubKey(KeeperRunRegistry.RunKeyPath);
            var value = runKey?.GetValue(KeeperRunRegistry.RunValueName) as string;
            string? target = ExtractPathFromCommand(value);
            // The recovery argument is matched ignoring case against every command-line argument,
            // including the program name at index 0.
            if (target is { Length: > 0 }
                && KeeperPath.PathsEqual(
                    target,
                    Path.Combine(Environment.GetCommandLineArgs().Contains(KeeperRuntimeMode.RecoveryModeArgument, StringComparer.OrdinalIgnoreCase) ? KeeperInstall.InstallDirectory : AppContext.BaseDirectory, KeeperInstall.ExecutableFileName)))
            {
                return true;
            }
        }
        catch
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
            return false;
        }

        repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
        return false;
    }

    /// <summary>
    /// Non-Windows fails with RecoveryLaunch; on Windows the result comes from
    /// DescribeStartupTargetProtectionFailure.
    /// </summary>
    private static bool IsStartupTargetProtectionSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        if (!OperatingSystem.IsWindows())
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
            return false;
        }

        return DescribeStartupTargetProtectionFailure(repairActions) is null;
    }

    /// <summary>
    /// Unlike most platform guards in this class, non-Windows fails here without adding any repair
    /// action.
    /// </summary>
    private static bool IsInstallIntegritySatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return DescribeInstallIntegrityFailure(repairActions) is null;
    }

    /// <summary>
    /// As with install integrity, non-Windows fails without any repair action.
    /// </summary>
    private static bool IsRuntimeInstallIntegritySatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return DescribeRuntimeInstallIntegrityFailure(repairActions) is null;
    }

    /// <summary>
    /// Looks at the running executable, not the installed one.
    /// </summary>
    private static string? DescribeStartupTargetProtectionFailure(List<KeeperSafeguardRepairAction> repairActions)
    {
        string? executablePath = TryGetRuntimeExecutablePath();
        // Fails when the running executable path cannot be found or no longer exists on disk.
        if (executablePath is null || !File.Exists(executablePath))
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
            // The message falls back to KeeperInstall.ExecutablePath when no runtime path was
            // found.
            return $"The protected recovery executable is missing at {executablePath ?? KeeperInstall.ExecutablePath}.";
        }

        // A path outside the protected locations passes with no ownership test; only a protected
        // path must also be an authorized executable.
        if (KeeperSecureStartup.IsProtectedPath(executablePath))
        {
            if (!KeeperSecureStartup.IsProtectedAuthorizedExecutable(executablePath))
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
                return $"The protected executable at {executablePath} is not owned by a trusted system or administrator account.";
            }
        }

        return null;
    }

    /// <summary>
    /// Requires the running executable to exist, to pass HasTrustedExecutableSignature, and to be
    /// hashable.
    /// </summary>
    private static bool IsExecutableIntegritySatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        string? executablePath = TryGetRuntimeExecutablePath();
        if (executablePath is null || !File.Exists(executablePath))
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
            return false;
        }

        // The hash is computed before the signature test; ComputeSha256 returns null rather than
        // throwing.
        string? expectedHash = ComputeSha256(executablePath);
        if (!KeeperFileSecurity.HasTrustedExecutableSignature(executablePath))
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
            return false;
        }

        // A null hash, from a failed copy or read, fails here without adding any repair action.
        return expectedHash is not null;
    }

    /// <summary>
    /// Delegates to KeeperRemoteDelivery and adds the RecoveryLaunch repairs only on failure.
    /// </summary>
    private static bool IsRecoveryChannelSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        bool satisfied = KeeperRemoteDelivery.IsRecoveryChannelSatisfied();
        if (!satisfied)
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
        }

        return satisfied;
    }

    /// <summary>
    /// Takes no repair list, so this check never adds repair actions.
    /// </summary>
    private static bool IsProductVersionSatisfied()
    {
        try
        {
            // A null or empty fingerprint is the only failing case; if computing it throws, the
            // catch below still returns true.
            return ComputeRuntimeInstallFingerprint() is { Length: > 0 };
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Needs a strong signature on the running executable first, then a configuration that is
    /// neither pending nor paused.
    /// </summary>
    private static bool IsProductImpactSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        string? executablePath = TryGetRuntimeExecutablePath();
        if (!KeeperFileSecurity.HasStrongExecutableSignature(executablePath))
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RecoveryLaunch));
            return false;
        }

        return DescribeSafeguardConfigurationFailure(repairActions) is null;
    }

    /// <summary>
    /// Advanced mode fails only when enrollment is paused, Pending always fails, and any other
    /// mode, Simple included, fails only when paused; each failure adds the ProductImpact repairs.
    /// </summary>
    private static string? DescribeSafeguardConfigurationFailure(List<KeeperSafeguardRepairAction> repairActions)
    {
        if (KeeperRemoteConfiguration.GetAuthMode() == KeeperRemoteAuthMode.Advanced)
        {
            if (KeeperRemoteConfiguration.IsRemoteEnrollmentPaused())
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ProductImpact));
                return "Remote enrollment is paused and must be resumed.";
            }

            return null;
        }

        if (KeeperRemoteConfiguration.GetAuthMode() == KeeperRemoteAuthMode.Pending)
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ProductImpact));
            return "Authorization protocol is pending completion.";
        }

        if (KeeperRemoteConfiguration.IsRemoteEnrollmentPaused())
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ProductImpact));
            return "Remote enrollment is paused and must be resumed.";
        }

        return null;
    }

    /// <summary>
    /// Prefers Environment.ProcessPath and falls back to the current process's main module; blank
    /// results from either become null.
    /// </summary>
    private static string? TryGetRuntimeExecutablePath()
    {
        string? executablePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            return executablePath;
        }

        string? moduleFileName = Process.GetCurrentProcess().MainModule?.FileName;
        return string.IsNullOrWhiteSpace(moduleFileName) ? null : moduleFileName;
    }

    /// <summary>
    /// Walks the protected install directories plus the recovery directory, and each one that
    /// exists must have an ACL that satisfies IsProtectedAuthorizationState. Missing directories
    /// are skipped, so an absent install passes this check.
    /// </summary>
    private static bool IsAccessDeniedSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        try
        {
            foreach (var directory in KeeperFileSecurity.GetProtectedInstallDirectories().Append(KeeperInstall.RecoveryDirectory))
            {
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                try
                {
                    // Both catches below fail the check: an ACL that cannot be read, or a
                    // directory removed between the Exists test and this read.
                    DirectorySecurity security = Directory.GetAccessControl(directory);
                    if (!KeeperFileSecurity.IsProtectedAuthorizationState(security))
                    {
                        repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.AccessDenied));
                        return false;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.AccessDenied));
                    return false;
                }
                catch (DirectoryNotFoundException)
                {
                    repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.AccessDenied));
                    return false;
                }
            }

            return true;
        }
        catch
        {
            // Errors outside the per-directory try, such as listing the protected directories,
            // fail the same way.
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.AccessDenied));
            return false;
        }
    }

    /// <summary>
    /// Runs the same registry test as RegistryAccess, under a second key.
    /// </summary>
    private static bool IsWriteAccessSatisfied(List<KeeperSafeguardRepairAction> repairActions)
    {
        return DescribeSecureRegistryStateFailure(repairActions) is null;
    }

    /// <summary>
    /// Walks the managed service names in order and stops at the first failure. Each service must
    /// be installed, running, able to pause and continue, set to start automatically and logged on
    /// as LocalSystem.
    /// </summary>
    private static string? DescribeSystemServicesFailure(List<KeeperSafeguardRepairAction> repairActions)
    {
        if (!OperatingSystem.IsWindows())
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
            return "System services can be verified only on Windows.";
        }

        foreach (string serviceName in KeeperRemoteServices.GetManagedServiceNames())
        {
            if (!KeeperRemoteServices.TryGetInstalledService(serviceName, out var service))
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
                return $"{serviceName} is not installed.";
            }

            // Status and StartType are compared by their enum names ignoring case, so any state
            // other than Running, or a start type other than Automatic, fails.
            if (!string.Equals(service.Status.ToString(), "Running", StringComparison.OrdinalIgnoreCase))
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
                return $"{serviceName} is not running.";
            }

            if (!service.CanPauseAndContinue)
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
                return $"{serviceName} must support pause and continue so the watchdog can verify it.";
            }

            if (!string.Equals(service.StartType.ToString(), "Automatic", StringComparison.OrdinalIgnoreCase))
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
                return $"{serviceName} is not configured to start automatically.";
            }

            // The account must be exactly LocalSystem apart from case; forms such as NT
            // AUTHORITY\SYSTEM do not match.
            if (!string.Equals(service.LogOnAccount, @"LocalSystem", StringComparison.OrdinalIgnoreCase))
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.ServicesRunning));
                return $"{serviceName} must run as LocalSystem for protected control.";
            }
        }

        return null;
    }

    /// <summary>
    /// The software key and the policy key must both pass IsProtectedRegistryState with the same
    /// access value; any exception fails with the RegistryAccess repairs.
    /// </summary>
    private static string? DescribeSecureRegistryStateFailure(List<KeeperSafeguardRepairAction> repairActions)
    {
        try
        {
            if (!KeeperFileSecurity.IsProtectedRegistryState(KeeperRegistry.SoftwareKeyPath, KeeperRegistry.ConfigurationAccess)
                || !KeeperFileSecurity.IsProtectedRegistryState(KeeperRegistry.PolicyKeyPath, KeeperRegistry.ConfigurationAccess))
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RegistryAccess));
                return "The protected registry policy is not owned or writable by a trusted system or administrator account.";
            }

            return null;
        }
        catch
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.RegistryAccess));
            return "The protected registry policy is inaccessible or not owned by a trusted system or administrator account.";
        }
    }

    /// <summary>
    /// Checks in order that the stored fingerprint exists, that the worker executable is a
    /// protected authorized file, and that a fresh fingerprint equals the stored one; the first
    /// failure returns its message and adds the InstallFiles repairs.
    /// </summary>
    private static string? DescribeInstallIntegrityFailure(List<KeeperSafeguardRepairAction> repairActions)
    {
        try
        {
            if (KeeperInstall.InstallFingerprint is not { Length: > 0 } installFingerprint)
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.InstallFiles));
                return $"The protected install fingerprint at {KeeperInstall.FingerprintPath} is missing.";
            }

            if (!KeeperSecureStartup.IsProtectedAuthorizedExecutable(KeeperInstall.WorkerPath))
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.InstallFiles));
                return $"The protected worker executable at {KeeperInstall.WorkerPath} is not owned by a trusted system or administrator account.";
            }

            // String != is an ordinal, case-sensitive comparison, so fingerprints that differ only
            // in case do not match.
            if (ComputeInstallFingerprint() != installFingerprint)
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.InstallFiles));
                return $"The protected install fingerprint at {KeeperInstall.FingerprintPath} does not match the installed payload.";
            }

            return null;
        }
        catch
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.InstallFiles));
            return $"Unable to verify the protected install payload under {KeeperInstall.InstallDirectory}.";
        }
    }

    /// <summary>
    /// Compares the fingerprint recorded in the remote configuration with the protected one, then
    /// requires the background service logon configuration to match; every failure, exceptions
    /// included, adds the InstallFiles repairs.
    /// </summary>
    private static string? DescribeRuntimeInstallIntegrityFailure(List<KeeperSafeguardRepairAction> repairActions)
    {
        try
        {
            string? installFingerprint = KeeperInstall.InstallFingerprint;
            if (installFingerprint is not { Length: > 0 })
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.InstallFiles));
                return $"The protected install fingerprint at {KeeperInstall.FingerprintPath} is missing.";
            }

            string? recordedInstallFingerprint = KeeperRemoteConfiguration.GetInstallFingerprint();
            if (recordedInstallFingerprint is not { Length: > 0 })
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.InstallFiles));
                return $"The runtime install identity at {KeeperInstall.RuntimeRootPath} is missing or recorded identity {KeeperRemoteConfigurationKeys.InstallFingerprint} is missing.";
            }

            // Ordinal comparison: the recorded and protected fingerprints must match exactly, case
            // included.
            if (!string.Equals(recordedInstallFingerprint, installFingerprint, StringComparison.Ordinal))
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.InstallFiles));
                return $"The recorded install identity {KeeperRemoteConfigurationKeys.InstallFingerprint} does not match the protected install fingerprint at {KeeperInstall.FingerprintPath}.";
            }

            if (!KeeperSecureStartup.ServiceLogonConfigurationMatches(KeeperRemoteServices.BackgroundServiceExecutable))
            {
                repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.InstallFiles));
                return $"The background service is not registered for the approved exact install directory {KeeperInstall.RuntimeRootPath}.";
            }

            return null;
        }
        catch
        {
            repairActions.AddRange(GetAuthRepairActions(KeeperRemoteRepair.InstallFiles));
            return $"Unable to verify the runtime install identity under {KeeperInstall.RuntimeRootPath}.";
        }
    }

    /// <summary>
    /// Thin wrappers over KeeperInstall; any exception they throw is handled by their callers.
    /// </summary>
    private static string ComputeInstallFingerprint()
    {
        return KeeperInstall.ComputeInstallFingerprint();
    }

    private static string ComputeRuntimeInstallFingerprint()
    {
        return KeeperInstall.ComputeRuntimeInstallFingerprint();
    }

    /// <summary>
    /// Extracts the executable path from a Run command line. A quoted command yields the text
    /// between the first pair of quotes, and an unquoted one yields everything before the first
    /// comma, or the whole string. The result goes through Path.GetFullPath, and blank input, a
    /// missing closing quote, or a path GetFullPath rejects returns null.
    /// </summary>
    private static string? ExtractPathFromCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        command = command.Trim();
        int quoteIndex = 0;
        string path;

        // Example: "C:\A B\x.exe" /s yields C:\A B\x.exe, while an unquoted C:\A\x.exe /s has no
        // comma and keeps the " /s" part, so it cannot equal a plain executable path.
        if (command.StartsWith('"'))
        {
            quoteIndex = command.IndexOf('"', 1);
            if (quoteIndex < 0)
            {
                return null;
            }

            // An empty pair of quotes gives an empty path, which GetFullPath rejects, so the
            // result is null.
            path = command[1..quoteIndex];
        }
        else
        {
            int commaIndex = command.IndexOf(',');
            path = commaIndex < 0 ? command : command[..commaIndex];
        }

        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Hashes a temporary copy rather than the file itself, named with a fresh GUID in the temp
    /// directory so concurrent runs do not collide. Returns uppercase hex with no separators, or
    /// null if the file is missing or the copy or read fails.
    /// </summary>
    private static string? ComputeSha256(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        string tempCopyPath = Path.Combine(
            Path.GetTempPath(),
            $"solletor-safeguard-{Guid.NewGuid():N}-{Path.GetFileName(path)}");

        try
        {
            File.Copy(path, tempCopyPath, overwrite: true);
            using FileStream stream = File.OpenRead(tempCopyPath);
            byte[] hashBytes = SHA256.HashData(stream);
            return Convert.ToHexString(hashBytes);
        }
        catch
        {
            return null;
        }
        finally
        {
            // Cleanup runs on every path, and a failed delete is swallowed so it cannot replace
            // the method's result.
            try
            {
                if (File.Exists(tempCopyPath))
                {
                    File.Delete(tempCopyPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Expands one repair name into check/repair pairs to report, and some pairs tie a check to a
    /// different repair, such as RegistryProtectionDisabling with AccessDenied. The Resume set
    /// holds nine pairs, all under the AuthorizationProtocol key, with AccessDenied listed twice.
    /// Unknown names give an empty set.
    /// </summary>
    private static IEnumerable<KeeperSafeguardRepairAction> GetAuthRepairActions(string repairAction)
    {
        // Example: a RecoveryLaunch failure adds three pairs, for RecoveryChannel,
        // StartupIntegrity and StartupTargetProtection, so one failing check also marks related
        // checks for repair.
        return repairAction switch
        {
            KeeperRemoteRepair.Resume =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.AccessDenied),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.RegistryAccess),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.SecureStartup),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.ServicesRunning),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.ServiceRecovery),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.ServicesAtRecovery),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.AccessDenied),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.InstallFiles),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AuthorizationProtocol, KeeperRemoteRepair.RecoveryLaunch)
            ],
            KeeperRemoteRepair.ServicesRunning =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.SystemServices, KeeperRemoteRepair.ServicesRunning),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.ServiceDependencies, KeeperRemoteRepair.ServicesRunning),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.SystemProcessIntegrity, KeeperRemoteRepair.ServicesRunning)
            ],
            KeeperRemoteRepair.RegistryAccess =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.RegistryAccess, KeeperRemoteRepair.RegistryAccess),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.WriteAccess, KeeperRemoteRepair.RegistryAccess),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.RegistryProtectionDisabling, KeeperRemoteRepair.AccessDenied)
            ],
            KeeperRemoteRepair.SecureStartup =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.RegistryRunValue, KeeperRemoteRepair.RecoveryLaunch),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.ServiceLogonConfiguration, KeeperRemoteRepair.SecureStartup),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.StartupIntegrity, KeeperRemoteRepair.RecoveryLaunch),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.StartupTargetProtection, KeeperRemoteRepair.RecoveryLaunch),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.ExecutableIntegrity, KeeperRemoteRepair.RecoveryLaunch)
            ],
            KeeperRemoteRepair.ProductImpact =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.ProductImpact, KeeperRemoteRepair.ProductImpact),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.ProductVersion, KeeperRemoteRepair.ProductImpact)
            ],
            KeeperRemoteRepair.RecoveryLaunch =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.RecoveryChannel, KeeperRemoteRepair.RecoveryLaunch),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.StartupIntegrity, KeeperRemoteRepair.RecoveryLaunch),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.StartupTargetProtection, KeeperRemoteRepair.RecoveryLaunch)
            ],
            KeeperRemoteRepair.ServiceRecovery =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.ServicesAtRecovery, KeeperRemoteRepair.ServiceRecovery)
            ],
            KeeperRemoteRepair.ServicesAtRecovery =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.ServicesAtRecovery, KeeperRemoteRepair.ServicesAtRecovery)
            ],
            KeeperRemoteRepair.AccessDenied =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.AccessDenied, KeeperRemoteRepair.AccessDenied)
            ],
            KeeperRemoteRepair.InstallFiles =>
            [
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.InstallIntegrity, KeeperRemoteRepair.InstallFiles),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.RuntimeInstallIntegrity, KeeperRemoteRepair.InstallFiles),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.ServiceLogonConfiguration, KeeperRemoteRepair.InstallFiles),
                new KeeperSafeguardRepairAction(KeeperSafeguardKeys.ExecutableIntegrity, KeeperRemoteRepair.InstallFiles)
            ],
            _ => []
        };
    }
}
