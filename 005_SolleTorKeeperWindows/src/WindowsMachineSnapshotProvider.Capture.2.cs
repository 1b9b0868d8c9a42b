/*
 * Builds a full machine snapshot on a thread-pool task by running a fixed sequence of collection
 * steps, reporting rising progress percentages and checking cancellation between them. Later steps
 * reuse earlier results: local users take the administrator list, startup entries take the users,
 * the family safety step takes the scheduled tasks, and the privilege escalation step takes users,
 * tasks and startup entries. So the order of these calls must be kept. The results are then placed
 * into one MachineSnapshot. A helper streams WMI query results, and a small record carries local
 * user data.
 */
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.AccountManagement;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using ManagementObject = System.Management.ManagementObject;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    public Task<MachineSnapshot> GetSnapshotAsync(
        IProgress<MachineSnapshotProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // Passing the token to Task.Run means a token already cancelled stops the task before it
        // starts. Throwing with that same token inside makes the task end Canceled rather than
        // Faulted. Cancellation is only checked between steps, so a step that is already running
        // finishes first.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 5, "Reviewing administrator group membership...");
            var administrators = GetAdministratorMembers();
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 15, "Reviewing local Windows accounts...");
            // Needs the administrator list from the step above, and also gets the progress
            // reporter so it can report its own progress.
            var users = GetLocalUsers(administrators, progress);
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 30, "Reviewing scheduled tasks...");
            // Captured once here and reused later by the family safety and privilege escalation
            // steps.
            var scheduledTasks = GetScheduledTasks();
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 42, "Reviewing startup entries...");
            var startupEntries = GetStartupEntries(users);
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 52, "Reviewing Windows services...");
            var systemStarts = GetSystemStarts();
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 58, "Reviewing WMI startup hooks...");
            var wmiPersistence = GetWmiPersistence();
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 64, "Reviewing family safety components...");
            // These three reads share the 64% progress step, with no cancellation check between
            // them.
            var monitorService = GetServiceSnapshot(_options.MonitorServiceName);
            var monitorHealth = GetMonitorHealthSnapshot();
            var familySafety = GetFamilySafetySnapshot(scheduledTasks);
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 74, "Reviewing system files...");
            var accessibility = new AccessibilitySnapshot
            {
                Binaries = GetAccessibilityBinaries()
            };
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 82, "Reviewing account safety paths...");
            var privilegeEscalation = GetPrivilegeEscalationSnapshot(users, scheduledTasks, startupEntries);
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 88, "Reviewing BitLocker protection...");
            var bitLockerProtection = GetBitLockerProtectionSnapshot();
            cancellationToken.ThrowIfCancellationRequested();

            ReportProgress(progress, 92, "Reviewing Windows recovery environment...");
            var recoveryEnvironment = GetRecoveryEnvironmentSnapshot();
            cancellationToken.ThrowIfCancellationRequested();

            // CapturedAtUtc is stamped after every collection step has run, so it marks when the
            // capture ended, not when it began.
            var snapshot = new MachineSnapshot
            {
                CapturedAtUtc = DateTimeOffset.UtcNow
            };

            snapshot.Accounts = new AccountSnapshot
            {
                LocalUsers = users,
                AdministratorMembers = administrators
            };
            snapshot.MonitorService = monitorService;
            snapshot.MonitorHealth = monitorHealth;
            snapshot.Persistence = new PersistenceSnapshot
            {
                ScheduledTasks = scheduledTasks,
                StartupEntries = startupEntries,
                SystemStarts = systemStarts,
                WmiPersistence = wmiPersistence
            };
            snapshot.FamilySafety = familySafety;
            snapshot.Accessibility = accessibility;
            snapshot.SystemLogs = new SystemLogSnapshot();
            snapshot.PrivilegeEscalation = privilegeEscalation;
            snapshot.RecoveryEnvironment = recoveryEnvironment;
            snapshot.BitLockerProtection = bitLockerProtection;

            // 100% is reported only when every step succeeds; on cancellation or an exception, the
            // last reported percentage stands.
            ReportProgress(progress, 100, "System data review complete.");

            return snapshot;
        }, cancellationToken);
    }

    /// <summary>
    /// As an iterator, it runs the query only when enumeration starts. The searcher is disposed
    /// when enumeration ends or the enumerator is disposed. It does not dispose the objects it
    /// yields.
    /// </summary>
    private static IEnumerable<ManagementObject> QueryManagementObjects(ManagementScope scope, string queryText)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryText));
        foreach (ManagementObject managementObject in searcher.Get())
        {
            yield return managementObject;
        }
    }

    /// <summary>
    /// PasswordRequired is nullable, so it can hold a third, unknown state besides true and false.
    /// </summary>
    private sealed record LocalUserInfo(
        string UserName,
        string DisplayName,
        string Sid,
        bool IsEnabled,
        bool? PasswordRequired);
}
