/*
 * Builds one MachineSnapshot of a Windows computer: device identity, OS version and boot time,
 * local accounts and administrators, startup entries, network and firewall state, the monitor
 * service, processes, installed apps, sessions, scheduled tasks and recent system events.
 * CaptureAsync runs each collector in turn on a thread-pool task and reports fixed, rising
 * progress milestones between steps, passing the caller's token along with each report. Local
 * accounts are gathered by first collecting SIDs that own a registry profile, then reading
 * accounts through WMI with a directory-services fallback, and keeping built-in accounts plus
 * accounts that have a profile. Many collectors catch access or query failures and return what
 * they had read, so a snapshot can be partial instead of failing as a whole.
 */
using System.DirectoryServices.AccountManagement;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Contracts;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    private const int SystemLogLookbackDays = 90;
    private const int NearbyProcessEventWindowMinutes = 10;
    /// <summary>
    /// Supplies the monitor service name, the data root and the relative paths of the monitor's
    /// diagnostics and usage files.
    /// </summary>
    private readonly KeeperWindowsOptions _options;

    public WindowsMachineSnapshotProvider(KeeperWindowsOptions? options = null)
    {
        // Falls back to default options, so _options is never null after construction.
        _options = options ?? new KeeperWindowsOptions();
    }

    public Task<MachineSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
    {
        // Same capture with no progress sink.
        return CaptureAsync(progress: null, cancellationToken);
    }

    public Task<MachineSnapshot> CaptureAsync(IProgress<MachineSnapshotProgress>? progress, CancellationToken cancellationToken = default)
    {
        // Checked before Task.Run, so callers on other platforms get the exception directly
        // instead of a faulted task.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("SolleTor Keeper for Family Safety is Windows-only.");
        }

        // Passing the token to Task.Run means a token already cancelled before the task starts
        // yields a cancelled task without running any collector.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Milestones go 0, 9, 18, 34, 40, 50, 58, 62, 66, 72, 76, 84, 100; the account review
            // in between reports 16 and then values from 15 to 30.
            Report(progress, 0, "Checking Windows device identity...", cancellationToken);

            var machine = DeviceIdentityRegistry.BuildMachineIdentity();

            Report(progress, 9, "Reading Windows version and uptime...", cancellationToken);
            var operatingSystemVersion = HostOperatingSystemVersion.Current;
            var bootTimeUtc = GetBootTimeUtc();
            Report(progress, 18, "Inspecting local Windows accounts...", cancellationToken);
            var administratorMembers = GetAdministratorMembers();
            var localUsers = GetLocalUsers(administratorMembers, progress);

            Report(progress, 34, "Inspecting startup programs...", cancellationToken);
            var startupEntries = GetStartupEntries();

            Report(progress, 40, "Inspecting network state...", cancellationToken);
            var networkInterfaces = GetNetworkInterfaceSnapshots();
            var networkInformation = NetworkInformationCollector.GetNetworkInformation();
            var dnsInformation = NetworkInformationCollector.GetDnsInformation();

            Report(progress, 50, "Inspecting firewall profiles...", cancellationToken);
            var firewallProfiles = WindowsFirewallReader.GetFirewallProfileSnapshots();
            // The rules snapshot is optional: any exception while reading it leaves it null and
            // the firewall summary is built without it.
            SolleTor.Keeper.Contracts.RulesSnapshot? rulesSnapshot = null;
            try
            {
                rulesSnapshot = SolleTor.Keeper.Rules.RulesStore.ReadSnapshot();
            }
            catch
            {
            }
            // Firewall rule progress is forwarded only when the caller supplied a sink; otherwise
            // the reader gets a null callback.
            Action<int, string>? rulesProgress = progress is null ? null : (pct, status) => Report(progress, pct, status, cancellationToken);
            var firewallRuleSummary = WindowsFirewallReader.GetFirewallRuleSummary(rulesSnapshot, rulesProgress);

            Report(progress, 58, "Checking monitor service...", cancellationToken);
            var service = GetServiceSnapshot(_options.ServiceName);
            Report(progress, 62, "Checking Keeper processes...", cancellationToken);
            var processes = GetProcessSnapshots();
            Report(progress, 66, "Reading running apps and devices...", cancellationToken);
            var installedApps = new WindowsDeviceInventoryCollector().GetInstalledApps();
            var monitorHealth = GetMonitorHealthSnapshot();
            Report(progress, 72, "Reading logged-in sessions...", cancellationToken);
            var userSessions = GetUserSessionsSnapshot();
            Report(progress, 76, "Reading scheduled task state...", cancellationToken);
            var scheduledTasks = GetScheduledTasks();
            Report(progress, 84, "Reviewing recent system events in the background...", cancellationToken);
            // The quick event read is used here; the full review is available separately through
            // CaptureSystemLogsAsync.
            var systemLogs = GetSystemLogSnapshotFast();

            Report(progress, 100, "Computer review complete.", cancellationToken);

            // CapturedAtUtc is taken only after every collector has finished, so it marks the end
            // of the capture. GracefulShutdown and HasRdpAuditSignal are both derived from the
            // systemLogs read above, and RecentForegroundEvents is always empty from this path.
            return new SolleTor.Keeper.Contracts.MachineSnapshot
            {
                MachineName = machine.MachineName,
                DeviceId = machine.DeviceId,
                HardwareFingerprint = machine.HardwareFingerprint,
                Identity = machine,
                CapturedAtUtc = DateTimeOffset.UtcNow,
                OperatingSystemVersion = operatingSystemVersion,
                BootTimeUtc = bootTimeUtc,
                GracefulShutdown = GetLastSessionGracefulShutdown(systemLogs, progress, cancellationToken),
                HasRdpAuditSignal = GetHasRdpAuditSignal(systemLogs),
                LocalUsers = localUsers,
                Service = service,
                MonitorHealth = monitorHealth,
                StartupEntries = startupEntries,
                ScheduledTasks = scheduledTasks,
                NetworkInterfaces = networkInterfaces,
                NetworkInformation = networkInformation,
                DnsInformation = dnsInformation,
                UserSessions = userSessions,
                FirewallProfiles = firewallProfiles,
                FirewallRuleSummary = firewallRuleSummary,
                RecentForegroundEvents = [],
                ProcessSnapshots = processes,
                InstalledApps = installedApps,
                SystemLogs = systemLogs
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Runs only the full system event review, outside a machine capture, with the same
    /// Windows-only check and cancellation handling as CaptureAsync.
    /// </summary>
    public Task<SystemLogSnapshot> CaptureSystemLogsAsync(
        IProgress<MachineSnapshotProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("SolleTor Keeper for Family Safety is Windows-only.");
        }

        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            ReportProgress(progress, 0, "Starting Windows event review...");

            var result = GetSystemLogSnapshot(progress, cancellationToken);
            ReportProgress(progress, 100, "Windows event review complete.");
            return result;
        }, cancellationToken);
    }

    private static void ReportProgress(
        IProgress<MachineSnapshotProgress>? progress,
        int percentComplete,
        string statusText)
    {
        // Does nothing when no sink was given; unlike the Report calls above, it takes no
        // cancellation token.
        progress?.Report(new MachineSnapshotProgress(percentComplete, statusText));
    }

    /// <summary>
    /// Returns local accounts sorted by name. It keeps built-in accounts, accounts without a SID,
    /// and accounts whose SID has a profile under ProfileList. Each account's administrator flag
    /// comes from matching it against administratorMembers.
    /// </summary>
    private List<LocalUserAccount> GetLocalUsers(
        IReadOnlyCollection<string> administratorMembers,
        IProgress<MachineSnapshotProgress>? progress)
    {
        var localUsers = new List<LocalUserAccount>();
        // Profile SIDs are compared case-insensitively; only ProfileList subkeys with a non-blank
        // ProfileImagePath count as having a profile.
        var profileSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var profileList = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (profileList is not null)
            {
                foreach (var subKeyName in profileList.GetSubKeyNames())
                {
                    using var subKey = profileList.OpenSubKey(subKeyName);
                    if (!string.IsNullOrWhiteSpace(subKey?.GetValue("ProfileImagePath")?.ToString()))
                    {
                        profileSids.Add(subKeyName);
                    }
                }
            }
        }
        catch
        {
            // Profile list is best-effort and missing metadata is handled below.
        }

        ReportProgress(progress, 16, "Loading local Windows account list...");
        // WMI is tried first. An empty result, which also happens when the query fails, switches
        // to the PrincipalContext reader, and that reader leaves PasswordRequired unknown.
        var localUserInfos = GetLocalUserInfos();
        if (localUserInfos.Count == 0)
        {
            localUserInfos = GetLocalUserPrincipalInfos();
        }

        for (var index = 0; index < localUserInfos.Count; index++)
        {
            var info = localUserInfos[index];
            var userName = info.UserName;
            try
            {
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                // Accounts with these names are left out of the snapshot entirely.
                if (userName.StartsWith("CodexSandbox", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(userName, "WsiAccount", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var sid = info.Sid;
                var isBuiltIn = IsBuiltInAccount(userName, sid);
                var isBuiltInAdministrator = IsBuiltInAdministratorAccount(userName, sid);
                var isEnabled = info.IsEnabled;
                // The password probe runs only for the built-in Administrator; every other account
                // gets null for both password fields.
                var passwordDetails = isBuiltInAdministrator
                    ? GetBuiltInAdministratorPasswordDetails(userName, isEnabled)
                    : (HasBlankPassword: (bool?)null, PasswordLastSetUtc: (DateTimeOffset?)null);
                // A non-built-in account is dropped only when its SID is known and has no profile;
                // a null SID is kept.
                if (!isBuiltIn && sid is not null && !profileSids.Contains(sid))
                {
                    continue;
                }

                // IsAdministrator is true when any collected group member name matches this user
                // through MatchesUserName.
                localUsers.Add(new LocalUserAccount
                {
                    UserName = userName,
                    DisplayName = info.DisplayName,
                    Sid = sid,
                    IsEnabled = isEnabled,
                    IsAdministrator = administratorMembers.Any(member => MatchesUserName(member, userName)),
                    IsBuiltIn = isBuiltIn,
                    PasswordRequired = info.PasswordRequired,
                    HasBlankPassword = passwordDetails.HasBlankPassword,
                    PasswordLastSetUtc = passwordDetails.PasswordLastSetUtc
                });
            }
            finally
            {
                // Running in finally means skipped accounts also advance the counter, since
                // continue inside try still runs this block.
                ReportLocalUserProgress(progress, index + 1, localUserInfos.Count, userName);
            }
        }

        return localUsers
            .OrderBy(user => user.UserName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void ReportLocalUserProgress(
        IProgress<MachineSnapshotProgress>? progress,
        int processedCount,
        int totalCount,
        string? userName)
    {
        // With no accounts there is nothing to report, and the division below is never reached.
        if (totalCount <= 0)
        {
            return;
        }

        // Spreads progress over 15 to 30. For example, 3 of 4 accounts gives 15 +
        // Math.Round(11.25) = 26, and 4 of 4 gives 30. The clamp keeps the result inside that
        // band.
        var percentComplete = 15 + (int)Math.Round(15d * processedCount / totalCount);
        var label = string.IsNullOrWhiteSpace(userName) ? "account" : userName;
        ReportProgress(
            progress,
            Math.Clamp(percentComplete, 15, 30),
            $"Reviewing local Windows accounts ({processedCount}/{totalCount}): {label}");
    }

    private static List<LocalUserInfo> GetLocalUserInfos()
    {
        var results = new List<LocalUserInfo>();
        try
        {
            // The query is restricted to local accounts and reads only the five properties used
            // below.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, FullName, SID, Disabled, PasswordRequired FROM Win32_UserAccount WHERE LocalAccount = TRUE");
            foreach (ManagementObject item in searcher.Get())
            {
                var userName = item["Name"]?.ToString();
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                results.Add(new LocalUserInfo(
                    userName,
                    item["FullName"]?.ToString(),
                    item["SID"]?.ToString(),
                    !(ReadNullableBoolean(item["Disabled"]) ?? false),
                    ReadNullableBoolean(item["PasswordRequired"])));
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException)
        {
            return results;
        }

        return results;
    }

    private static List<LocalUserInfo> GetLocalUserPrincipalInfos()
    {
        var results = new List<LocalUserInfo>();
        try
        {
            using var context = new PrincipalContext(ContextType.Machine);
            using var queryUser = new UserPrincipal(context);
            using var searcher = new PrincipalSearcher(queryUser);
            using var users = searcher.FindAll();

            foreach (var user in users.OfType<UserPrincipal>())
            {
                // Prefers the SAM account name and falls back to Name.
                var userName = user.SamAccountName ?? user.Name;
                if (string.IsNullOrWhiteSpace(userName))
                {
                    continue;
                }

                results.Add(new LocalUserInfo(
                    userName,
                    user.DisplayName,
                    user.Sid?.Value,
                    user.Enabled ?? true,
                    null));
            }
        }
        catch (Exception ex) when (ex is PrincipalOperationException or UnauthorizedAccessException or SystemException)
        {
            // Any failure returns the accounts read before it.
            return results;
        }

        return results;
    }

    private static bool? ReadNullableBoolean(object? value)
    {
        // Accepts a real bool or any value whose text parses as one. For example, "False" gives
        // false, while "yes" or null give null.
        return value switch
        {
            bool boolValue => boolValue,
            null => null,
            _ when bool.TryParse(value.ToString(), out var parsed) => parsed,
            _ => null
        };
    }

    private static (bool? HasBlankPassword, DateTimeOffset? PasswordLastSetUtc) GetBuiltInAdministratorPasswordDetails(
        string userName,
        bool isEnabled)
    {
        bool? hasBlankPassword = null;
        DateTimeOffset? passwordLastSetUtc = null;
        try
        {
            using var context = new PrincipalContext(ContextType.Machine);
            // The blank-password test runs only for enabled accounts; for a disabled account
            // HasBlankPassword stays null, meaning unknown, rather than false.
            if (isEnabled)
            {
                // A successful logon check with an empty password means the account accepts a
                // blank password.
                hasBlankPassword = context.ValidateCredentials(userName, string.Empty);
            }

            // Looks the account up by SAM name first, then with the library's general identity
            // match.
            using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName)
                ?? UserPrincipal.FindByIdentity(context, userName);
            var lastPasswordSet = user?.LastPasswordSet;
            if (lastPasswordSet is { } value)
            {
                // LastPasswordSet is read as local machine time and converted to UTC. For example,
                // 10:00 local at UTC+2 becomes 08:00 UTC.
                var local = new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Local));
                passwordLastSetUtc = local.ToUniversalTime();
            }
        }
        catch (Exception ex) when (ex is PrincipalOperationException or UnauthorizedAccessException or SystemException)
        {
            // Keeps whichever field was already set before the failure.
            return (hasBlankPassword, passwordLastSetUtc);
        }

        return (hasBlankPassword, passwordLastSetUtc);
    }

    private static List<string> GetAdministratorMembers()
    {
        var results = new List<string>();
        using var context = new PrincipalContext(ContextType.Machine);
        // Looking the group up by the well-known Administrators SID finds it whatever the group is
        // called on a localized system.
        using var administrators = GroupPrincipal.FindByIdentity(
            context,
            IdentityType.Sid,
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value);
        if (administrators is null)
        {
            return results;
        }

        try
        {
            // Member names use the SAM account name when present, otherwise Name; blank names are
            // skipped.
            foreach (var principal in administrators.GetMembers())
            {
                var label = principal.SamAccountName ?? principal.Name;
                if (!string.IsNullOrWhiteSpace(label))
                {
                    results.Add(label);
                }
            }
        }
        catch (Exception ex) when (ex is PrincipalOperationException or NoMatchingPrincipalException)
        {
            // Members that cannot be resolved stop enumeration; keep the names read so far.
        }

        // Names can repeat, so duplicates are removed case-insensitively and the list is sorted
        // the same way.
        return results
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(member => member, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static ServiceSnapshot GetServiceSnapshot(string serviceName)
    {
        // Service names are matched case-insensitively across all installed services. When nothing
        // matches, the snapshot says the service is not installed and carries no status.
        var controller = ServiceController
            .GetServices()
            .FirstOrDefault(candidate =>
                string.Equals(candidate.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        if (controller is null)
        {
            return new ServiceSnapshot
            {
                ServiceName = serviceName,
                IsInstalled = false
            };
        }

        // Disposes the matched controller once its details have been copied.
        using (controller)
        {
            var result = new ServiceSnapshot
            {
                ServiceName = controller.ServiceName,
                IsInstalled = true,
                Status = controller.Status.ToString()
            };
            try
            {
                // Backslashes are escaped before quotes so the quote's own escape is not doubled;
                // for example a'b becomes a\'b inside the WQL string literal.
                var escapedServiceName = controller.ServiceName.Replace("\\", "\\\\").Replace("'", "\\'");
                using var searcher = new ManagementObjectSearcher(
                    $"SELECT StartMode, PathName FROM Win32_Service WHERE Name = '{escapedServiceName}'");
                // Only the first WMI row is used. If WMI fails or returns no row, the snapshot
                // keeps the status but has no StartMode or BinaryPath.
                foreach (ManagementObject item in searcher.Get())
                {
                    result = new ServiceSnapshot
                    {
                        ServiceName = controller.ServiceName,
                        IsInstalled = true,
                        Status = controller.Status.ToString(),
                        StartMode = item["StartMode"]?.ToString(),
                        BinaryPath = item["PathName"]?.ToString()
                    };
                    break;
                }
            }
            catch (ManagementException)
            {
            }

            return result;
        }
    }

    private MonitorHealthSnapshot GetMonitorHealthSnapshot()
    {
        // Both file paths are resolved against the configured data root.
        var dataRootPath = _options.ResolveDataRootPath();
        var diagnosticsFilePath = ResolveFilePath(dataRootPath, _options.DiagnosticsRelativePath);
        var usageFilePath = ResolveFilePath(dataRootPath, _options.UsageRelativePath);

        // Last-write times are reported in UTC with a zero offset and are null when the file does
        // not exist.
        return new MonitorHealthSnapshot
        {
            DataRootPath = dataRootPath,
            DiagnosticsFilePath = diagnosticsFilePath,
            DiagnosticsFileExists = File.Exists(diagnosticsFilePath),
            DiagnosticsLastWriteUtc = File.Exists(diagnosticsFilePath)
                ? new DateTimeOffset(File.GetLastWriteTimeUtc(diagnosticsFilePath), TimeSpan.Zero)
                : null,
            UsageFilePath = usageFilePath,
            UsageFileExists = File.Exists(usageFilePath),
            UsageLastWriteUtc = File.Exists(usageFilePath)
                ? new DateTimeOffset(File.GetLastWriteTimeUtc(usageFilePath), TimeSpan.Zero)
                : null
        };
    }

    private static List<ScheduledTaskInfo> GetScheduledTasks()
    {
        var results = new List<ScheduledTaskInfo>();
        // Uses late-bound COM to reach the Task Scheduler service by its ProgID.
        dynamic? scheduler = null;
        try
        {
            var schedulerType = Type.GetTypeFromProgID("Schedule.Service");
            if (schedulerType is null)
            {
                return results;
            }

            scheduler = Activator.CreateInstance(schedulerType);
            // Connect with no arguments targets the local computer as the current user.
            scheduler!.Connect();

            dynamic rootFolder = scheduler.GetFolder("\\");

            try
            {
                // A COM error while walking folders keeps the tasks already collected and still
                // moves on to the extra lookup below.
                CollectScheduledTasks(rootFolder, results);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Some task folders can deny enumeration; keep partial visibility.
            }

            // Runs even when the folder walk above failed partway.
            AddFamilySafetyScheduledTasks(scheduler, results);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // A failure to create or connect to the scheduler, or in the extra lookup, returns the
            // list as it stands, without the sort below.
            return results;
        }

        // Sorts case-insensitively by task path, then by task name.
        return results
            .OrderBy(task => task.Path, StringComparer.OrdinalIgnoreCase)
            .ThenBy(task => task.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
