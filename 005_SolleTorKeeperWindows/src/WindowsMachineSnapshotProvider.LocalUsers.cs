/*
 * Gathers facts about the local Windows machine for a snapshot. It collects local accounts,
 * keeping built-in ones and those with a registry profile entry, along with the members of the
 * built-in Administrators group, one named service's state and start settings, the presence and
 * age of the monitor's diagnostics and usage files, and the scheduled tasks. The public capture
 * methods check the platform first, then hand off either to the full capture or to the system log
 * review, which runs as a thread-pool task. Progress goes out through ReportProgress as a percent
 * plus text, and the account review climbs from 15 to 30 as accounts are processed. Most lookups
 * catch their expected failures and return what they gathered so far rather than failing the whole
 * capture.
 */
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using SolleTor.Keeper.Core;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.DeviceIdentity;

namespace SolleTor.Keeper.Windows
{
    public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
    {
        private const int SystemLogLookbackDays = 90;
        private const int NearbyProcessEventWindowMinutes = 10;
        /// <summary>
        /// Supplies the data root and relative file paths read by GetMonitorHealthSnapshot; it is
        /// never null, because the constructor falls back to default options.
        /// </summary>
        private readonly KeeperWindowsOptions _options;

        public WindowsMachineSnapshotProvider(KeeperWindowsOptions? options = null)
        {
            _options = options ?? new KeeperWindowsOptions();
        }

        /// <summary>
        /// Same capture with no progress sink.
        /// </summary>
        public Task<MachineSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
        {
            return CaptureAsync(null, cancellationToken);
        }

        /// <summary>
        /// The platform check throws synchronously, so on a non-Windows host the exception comes
        /// from the call itself rather than from awaiting the returned task.
        /// </summary>
        public Task<MachineSnapshot> CaptureAsync(
            IProgress<MachineSnapshotProgress>? progress,
            CancellationToken cancellationToken = default)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("SolleTor Keeper for Family Safety is Windows-only.");
            }

            // The capture itself runs in CaptureCurrentMachineSnapshotAsync.
            return CaptureCurrentMachineSnapshotAsync(cancellationToken, progress);
        }

        public Task<SystemLogSnapshot> CaptureSystemLogsAsync(
            IProgress<MachineSnapshotProgress>? progress,
            CancellationToken cancellationToken = default)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("SolleTor Keeper for Family Safety is Windows-only.");
            }

            // Passing the token to Task.Run means an already cancelled token yields a cancelled
            // task without running the body; the check inside covers cancellation that arrives
            // between scheduling and start.
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only the 0 and 100 marks are reported here; any values in between come from
                // GetSystemLogSnapshot, which receives the same progress sink.
                ReportProgress(progress, 0, "Starting Windows event review...");

                var systemLogs = GetSystemLogSnapshot(progress, cancellationToken);
                ReportProgress(progress, 100, "Windows event review complete.");
                return systemLogs;
            }, cancellationToken);
        }

        private static void ReportProgress(IProgress<MachineSnapshotProgress>? progress, int percentComplete, string statusText)
        {
            // A null sink turns every report into a no-op, so callers can pass null freely.
            progress?.Report(new MachineSnapshotProgress(percentComplete, statusText));
        }

        /// <summary>
        /// Builds the account list in three steps: read which SIDs have profiles, load the accounts
        /// from WMI or the principal-context fallback, then filter and enrich each account. The
        /// result is sorted by user name.
        /// </summary>
        private List<LocalUserAccount> GetLocalUsers(
            IReadOnlyCollection<string> administratorMembers,
            IProgress<MachineSnapshotProgress>? progress)
        {
            var users = new List<LocalUserAccount>();
            // SIDs of accounts whose ProfileList subkey has a non-blank ProfileImagePath, compared
            // without regard to letter case.
            var profileSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var profileList = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList");
                if (profileList is not null)
                {
                    foreach (var profileSid in profileList.GetSubKeyNames())
                    {
                        using var profileKey = profileList.OpenSubKey(profileSid);
                        if (!string.IsNullOrWhiteSpace(profileKey?.GetValue("ProfileImagePath")?.ToString()))
                        {
                            profileSids.Add(profileSid);
                        }
                    }
                }
            }
            catch
            {
                // Profile lookup is best effort.
            }

            ReportProgress(progress, 16, "Loading local Windows account list...");
            // WMI is tried first; the fallback runs only when WMI returned nothing, so a WMI query
            // that fails after yielding some accounts keeps that partial list.
            var localUsers = GetLocalUserInfos();
            if (localUsers.Count == 0)
            {
                localUsers = GetLocalUserPrincipalInfos();
            }

            for (var index = 0; index < localUsers.Count; index++)
            {
                var localUser = localUsers[index];
                var userName = localUser.UserName;
                // Because continue inside try still runs finally, every account, including skipped
                // ones, advances the progress count, and the last report reaches processed equal
                // to total.
                try
                {
                    if (string.IsNullOrWhiteSpace(userName))
                    {
                        continue;
                    }

                    // Accounts with this name prefix or this exact name are left out of the
                    // snapshot entirely.
                    if (userName.StartsWith("CodexSandbox", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(userName, "WsiAccount", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var sid = localUser.Sid;
                    var isBuiltIn = IsBuiltInAccount(userName, sid);
                    var isAdministrator = IsBuiltInAdministratorAccount(userName, sid);
                    var isEnabled = localUser.IsEnabled;
                    // Password details are looked up only for accounts that
                    // IsBuiltInAdministratorAccount accepts; all other accounts get nulls, meaning
                    // unknown.
                    var (hasBlankPassword, passwordLastSetUtc) = isAdministrator
                        ? GetBuiltInAdministratorPasswordDetails(userName, isEnabled)
                        : (null, null);

                    // Built-in accounts and accounts without a SID are always kept; any other
                    // account appears only if its SID has a profile entry. If the profile lookup
                    // failed and the set is empty, every non-built-in account with a SID is
                    // dropped.
                    if (!isBuiltIn && sid is not null && !profileSids.Contains(sid))
                    {
                        continue;
                    }

                    // IsAdministrator comes from the supplied group member list through
                    // MatchesUserName, which is separate from the built-in administrator check
                    // above that only drives the password lookup.
                    users.Add(new LocalUserAccount
                    {
                        UserName = userName,
                        DisplayName = localUser.DisplayName,
                        Sid = sid,
                        IsEnabled = isEnabled,
                        IsAdministrator = administratorMembers.Any(member => MatchesUserName(member, userName)),
                        IsBuiltIn = isBuiltIn,
                        PasswordRequired = localUser.PasswordRequired,
                        HasBlankPassword = hasBlankPassword,
                        PasswordLastSetUtc = passwordLastSetUtc
                    });
                }
                finally
                {
                    ReportLocalUserProgress(progress, index + 1, localUsers.Count, userName);
                }
            }

            return users
                .OrderBy(user => user.UserName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static void ReportLocalUserProgress(
            IProgress<MachineSnapshotProgress>? progress,
            int processedCount,
            int totalCount,
            string? userName)
        {
            // An empty account list reports nothing, which also avoids dividing by zero below.
            if (totalCount <= 0)
            {
                return;
            }

            // Maps account progress onto the range 15 to 30. With 4 accounts, after the third one
            // 15 * 3 / 4 = 11.25 rounds to 11, giving 26; after the fourth the value is 30. The
            // clamp keeps the result inside that range.
            var percentComplete = 15 + (int)Math.Round(15d * processedCount / totalCount);
            var currentUserReference = string.IsNullOrWhiteSpace(userName) ? "account" : userName;
            ReportProgress(
                progress,
                Math.Clamp(percentComplete, 15, 30),
                $"Reviewing local Windows accounts ({processedCount}/{totalCount}): {currentUserReference}");
        }

        /// <summary>
        /// Queries WMI for local accounts only; each returned row needs a non-blank Name to be
        /// kept.
        /// </summary>
        private static List<LocalUserInfo> GetLocalUserInfos()
        {
            var users = new List<LocalUserInfo>();

            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, FullName, SID, Disabled, PasswordRequired FROM Win32_UserAccount WHERE LocalAccount = TRUE");
                foreach (var instance in searcher.Get().OfType<ManagementObject>())
                {
                    var userName = instance["Name"]?.ToString();
                    if (string.IsNullOrWhiteSpace(userName))
                    {
                        continue;
                    }

                    // A missing or unparseable Disabled value counts as enabled, while
                    // PasswordRequired stays null when it cannot be read.
                    users.Add(new LocalUserInfo(
                        userName,
                        instance["FullName"]?.ToString(),
                        instance["SID"]?.ToString(),
                        !(ReadNullableBoolean(instance["Disabled"]) ?? false),
                        ReadNullableBoolean(instance["PasswordRequired"])));
                }
            }
            catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException)
            {
                // Only WMI and access errors are caught; accounts read before the failure are
                // returned.
                return users;
            }

            return users;
        }

        /// <summary>
        /// Fallback that lists machine accounts through System.DirectoryServices.AccountManagement.
        /// PasswordRequired is always null here, a null Enabled counts as enabled, and the name
        /// falls back from SamAccountName to Name.
        /// </summary>
        private static List<LocalUserInfo> GetLocalUserPrincipalInfos()
        {
            var users = new List<LocalUserInfo>();

            try
            {
                using var context = new PrincipalContext(ContextType.Machine);
                using var userPrincipal = new UserPrincipal(context);
                using var searcher = new PrincipalSearcher(userPrincipal);
                using var results = searcher.FindAll();

                foreach (var user in results.OfType<UserPrincipal>())
                {
                    var userName = user.SamAccountName ?? user.Name;
                    if (string.IsNullOrWhiteSpace(userName))
                    {
                        continue;
                    }

                    users.Add(new LocalUserInfo(userName, user.DisplayName, user.Sid?.Value, user.Enabled ?? true, null));
                }
            }
            catch (Exception exception) when (exception is PrincipalOperationException or UnauthorizedAccessException or SystemException)
            {
                // Catching SystemException covers most runtime failures, so this path returns a
                // partial or empty list instead of throwing.
                return users;
            }

            return users;
        }

        /// <summary>
        /// Accepts a real bool, null, or text: for example "True" gives true, while "yes" fails to
        /// parse and gives null.
        /// </summary>
        private static bool? ReadNullableBoolean(object? value)
        {
            return value switch
            {
                bool flag => flag,
                null => null,
                _ => bool.TryParse(value.ToString(), out var parsed) ? parsed : null
            };
        }

        /// <summary>
        /// Returns null for any detail it could not determine. The blank-password test runs only
        /// for enabled accounts, and the last-set time is converted to UTC.
        /// </summary>
        private static (bool? HasBlankPassword, DateTimeOffset? PasswordLastSetUtc) GetBuiltInAdministratorPasswordDetails(
            string userName,
            bool isEnabled)
        {
            bool? hasBlankPassword = null;
            DateTimeOffset? passwordLastSetUtc = null;

            try
            {
                using var context = new PrincipalContext(ContextType.Machine);
                if (isEnabled)
                {
                    // Tries to sign in with an empty password, and true means the machine accepted
                    // it. Disabled accounts skip this test and keep null.
                    hasBlankPassword = context.ValidateCredentials(userName, string.Empty);
                }

                // Looks the account up by SAM account name first, then retries letting the library
                // match any identity type.
                using var principal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName)
                    ?? UserPrincipal.FindByIdentity(context, userName);
                if (principal?.LastPasswordSet is { } lastPasswordSetLocal)
                {
                    // LastPasswordSet is treated as local time before conversion; for example,
                    // 10:00 local at UTC+2 becomes 08:00 UTC.
                    var localOffset = new DateTimeOffset(
                        DateTime.SpecifyKind(lastPasswordSetLocal, DateTimeKind.Local));
                    passwordLastSetUtc = localOffset.ToUniversalTime();
                }
            }
            catch (Exception exception) when (
                exception is PrincipalOperationException or UnauthorizedAccessException or SystemException)
            {
                // Returns whatever was found before the failure, such as a blank-password result
                // when only the principal lookup threw.
                return (hasBlankPassword, passwordLastSetUtc);
            }

            return (hasBlankPassword, passwordLastSetUtc);
        }

        /// <summary>
        /// Resolves the group by the well-known SID of the built-in Administrators group, so local
        /// renames of the group do not matter. Failures while creating the context or finding the
        /// group are not caught here and reach the caller; a group that is not found yields an
        /// empty list.
        /// </summary>
        private static List<string> GetAdministratorMembers()
        {
            var names = new List<string>();
            using var context = new PrincipalContext(ContextType.Machine);
            using var group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, "S-1-5-32-544");
            if (group is null)
            {
                return names;
            }

            try
            {
                foreach (var member in group.GetMembers())
                {
                    var name = member.SamAccountName ?? member.Name;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }
            }
            catch (PrincipalOperationException)
            {
                // Members that cannot be resolved end enumeration; the names gathered so far are kept.
            }

            // Names differing only in case are merged, keeping the first one seen, so "Admin" and
            // "admin" become one entry; the result is then sorted.
            return names
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(member => member, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Matches the service name without regard to case. An unknown name yields a snapshot with
        /// IsInstalled false and nothing else set.
        /// </summary>
        private static ServiceSnapshot GetServiceSnapshot(string serviceName)
        {
            var service = ServiceController.GetServices()
                .FirstOrDefault(candidate => string.Equals(candidate.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            if (service is null)
            {
                return new ServiceSnapshot
                {
                    ServiceName = serviceName,
                    IsInstalled = false
                };
            }

            using (service)
            {
                var snapshot = new ServiceSnapshot
                {
                    ServiceName = service.ServiceName,
                    IsInstalled = true,
                    Status = service.Status.ToString()
                };

                try
                {
                    // Backslashes are doubled before quotes are escaped, so the backslash added
                    // for a quote is not doubled again; for example, a'b becomes a\'b inside the
                    // quoted WMI value.
                    using var searcher = new ManagementObjectSearcher(
                        $"SELECT StartMode, PathName FROM Win32_Service WHERE Name = '{service.ServiceName.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal)}'");
                    foreach (var instance in searcher.Get().OfType<ManagementObject>())
                    {
                        // The first WMI row replaces the controller-only snapshot with one that
                        // adds StartMode and PathName; the break ignores any further rows.
                        snapshot = new ServiceSnapshot
                        {
                            ServiceName = service.ServiceName,
                            IsInstalled = true,
                            Status = service.Status.ToString(),
                            StartMode = instance["StartMode"]?.ToString(),
                            BinaryPath = instance["PathName"]?.ToString()
                        };
                        break;
                    }
                }
                catch (ManagementException)
                {
                    // Keep the service controller data even if WMI details are unavailable.
                }

                return snapshot;
            }
        }

        /// <summary>
        /// Reports whether the diagnostics and usage files exist under the configured data root and
        /// when each was last written. A missing file gives a null time.
        /// </summary>
        private MonitorHealthSnapshot GetMonitorHealthSnapshot()
        {
            var dataRoot = _options.ResolveDataRootPath();
            var diagnosticsPath = ResolveFilePath(dataRoot, _options.DiagnosticsRelativePath);
            var usagePath = ResolveFilePath(dataRoot, _options.UsageRelativePath);

            return new MonitorHealthSnapshot
            {
                DataRootPath = dataRoot,
                DiagnosticsFilePath = diagnosticsPath,
                DiagnosticsFileExists = File.Exists(diagnosticsPath),
                DiagnosticsLastWriteUtc = File.Exists(diagnosticsPath)
                    ? new DateTimeOffset(File.GetLastWriteTimeUtc(diagnosticsPath), TimeSpan.Zero)
                    : null,
                UsageFilePath = usagePath,
                UsageFileExists = File.Exists(usagePath),
                UsageLastWriteUtc = File.Exists(usagePath)
                    ? new DateTimeOffset(File.GetLastWriteTimeUtc(usagePath), TimeSpan.Zero)
                    : null
            };
        }

        /// <summary>
        /// Uses the Task Scheduler COM API through late binding and returns tasks sorted by path,
        /// then by name. Scheduler failures give a partial or empty list.
        /// </summary>
        private static List<ScheduledTaskInfo> GetScheduledTasks()
        {
            var tasks = new List<ScheduledTaskInfo>();
            object? service = null;

            try
            {
                // A null result means the ProgID is not registered, and an empty list is returned.
                var serviceType = Type.GetTypeFromProgID("Schedule.Service");
                if (serviceType is null)
                {
                    return tasks;
                }

                service = Activator.CreateInstance(serviceType)!;
                dynamic connectedService = service;
                // Connect without arguments targets the local machine with the current identity.
                connectedService.Connect();

                dynamic rootFolder = connectedService.GetFolder("\\");
                // This inner catch lets the follow-up discovery in AddFamilySafetyScheduledTasks
                // still run when walking the folder tree fails.
                try
                {
                    CollectScheduledTasks(rootFolder, tasks);
                }
                catch (COMException)
                {
                    // Continue with SolleTor-specific discovery when enumeration fails.
                }

                AddFamilySafetyScheduledTasks(connectedService, tasks);
            }
            catch (COMException)
            {
                // Return whatever tasks we could inspect if the scheduler cannot be enumerated.
            }

            return tasks
                .OrderBy(task => task.Path, StringComparer.OrdinalIgnoreCase)
                .ThenBy(task => task.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
