/*
 * Builds a point-in-time MachineSnapshot of the local Windows machine on a thread-pool thread by
 * running a fixed series of capture stages and packing their results into one object. Later stages
 * take earlier results as input, so the stage order is load-bearing. Cancellation is checked
 * between stages, and progress is reported with rising percentages from 5 to 100. A small iterator
 * wraps WMI queries so that callers can enumerate results lazily.
 */
using System.Collections.Generic;
using System.Management;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    /// <summary>
    /// Per-account record; PasswordRequired is nullable, so a row can hold no value for it instead
    /// of being forced to true or false.
    /// </summary>
    private sealed record LocalUserInfo(
        string UserName,
        string DisplayName,
        string Sid,
        bool IsEnabled,
        bool? PasswordRequired);

    public Task<MachineSnapshot> CaptureCurrentMachineSnapshotAsync(
        CancellationToken cancellationToken,
        IProgress<MachineSnapshotProgress>? progress = null)
    {
        // The method is not async, so a token that is already cancelled throws straight to the
        // caller instead of producing a faulted task.
        cancellationToken.ThrowIfCancellationRequested();

        // Passing the token to Task.Run cancels the task if it has not started yet; once it is
        // running, only the explicit checks between stages stop it, and a stage that is already
        // running finishes.
        return Task.Run(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 5, "Reviewing administrator group membership...");
                var administratorMembers = GetAdministratorMembers();

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 15, "Reviewing local Windows accounts...");
                // Local users are resolved against the administrator list, so administrator
                // membership must be captured first.
                var localUsers = GetLocalUsers(administratorMembers, progress);

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 30, "Reviewing scheduled tasks...");
                var scheduledTasks = GetScheduledTasks();

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 42, "Reviewing startup entries...");
                // Startup entries are gathered using the user list, which lets them cover per-user
                // locations as well as machine-wide ones.
                var startupEntries = GetStartupEntries(localUsers);

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 52, "Reviewing Windows services...");
                var systemStarts = GetSystemStarts();

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 58, "Reviewing WMI startup hooks...");
                var wmiPersistence = GetWmiPersistence();

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 64, "Reviewing family safety components...");
                var monitorService = GetServiceSnapshot(_options.MonitorServiceName);
                var monitorHealth = GetMonitorHealthSnapshot();
                // The family safety result reuses the already captured scheduled tasks instead of
                // querying them again.
                var familySafety = GetFamilySafetySnapshot(scheduledTasks);

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 74, "Reviewing system files...");
                var accessibility = new AccessibilitySnapshot
                {
                    Binaries = GetAccessibilityBinaries()
                };

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 82, "Reviewing account safety paths...");
                // This stage draws on three earlier results, so it has to run after users, tasks
                // and startup entries exist.
                var privilegeEscalation = GetPrivilegeEscalationSnapshot(
                    localUsers,
                    scheduledTasks,
                    startupEntries);

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 88, "Reviewing BitLocker protection...");
                var bitLockerProtection = GetBitLockerProtectionSnapshot();

                cancellationToken.ThrowIfCancellationRequested();
                ReportProgress(progress, 92, "Reviewing Windows recovery environment...");
                var recoveryEnvironment = GetRecoveryEnvironmentSnapshot();

                // This is the last cancellation check; once it passes, a snapshot is returned even
                // if cancellation is requested later.
                cancellationToken.ThrowIfCancellationRequested();

                // CapturedAtUtc is stamped after every stage has finished, so it marks the end of
                // the capture, not its start.
                var snapshot = new MachineSnapshot
                {
                    CapturedAtUtc = DateTimeOffset.UtcNow,
                    Accounts = new AccountSnapshot
                    {
                        LocalUsers = localUsers,
                        AdministratorMembers = administratorMembers
                    },
                    MonitorService = monitorService,
                    MonitorHealth = monitorHealth,
                    Persistence = new PersistenceSnapshot
                    {
                        ScheduledTasks = scheduledTasks,
                        StartupEntries = startupEntries,
                        SystemStarts = systemStarts,
                        WmiPersistence = wmiPersistence
                    },
                    FamilySafety = familySafety,
                    Accessibility = accessibility,
                    SystemLogs = new SystemLogSnapshot(),
                    PrivilegeEscalation = privilegeEscalation,
                    RecoveryEnvironment = recoveryEnvironment,
                    BitLockerProtection = bitLockerProtection
                };

                ReportProgress(progress, 100, "System data review complete.");

                return snapshot;
            },
            cancellationToken);
    }

    /// <summary>
    /// Because this is an iterator, the query runs only when enumeration begins, and the searcher
    /// is disposed when enumeration completes or the enumerator is disposed; the yielded objects
    /// themselves are not disposed here.
    /// </summary>
    private static IEnumerable<ManagementObject> EnumerateManagementObjects(ManagementScope scope, string queryText)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryText));

        foreach (ManagementObject item in searcher.Get())
        {
            yield return item;
        }
    }
}
