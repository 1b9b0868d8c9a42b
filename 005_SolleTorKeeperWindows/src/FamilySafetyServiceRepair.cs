using System.ComponentModel;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

/// <summary>Outcome of writing the WpcMonSvc service entry back into the registry.</summary>
public sealed record FamilySafetyServiceRegistryRestoreResult(bool Succeeded, string Message);

/// <summary>
/// IsHealthy: the service runs after the check. RepairAttempted: its registry entry had to be
/// restored. StartAttempted: it was not running and a start was requested.
/// </summary>
public sealed record FamilySafetyServiceRepairResult(bool IsHealthy, bool RepairAttempted, bool StartAttempted, string Message);

/// <summary>
/// Keeps Windows' Parental Controls service (WpcMonSvc), which Microsoft Family Safety relies on,
/// registered, enabled and running.
/// </summary>
public static class FamilySafetyServiceRepair
{
    private const string ServiceName = "WpcMonSvc";
    private const string ServiceSubKeyPath = @"SYSTEM\CurrentControlSet\Services\WpcMonSvc";
    private const int DisabledStartValue = 4;
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A missing, incomplete or disabled service entry is restored first (captured baseline, else
    /// the known Windows template); then a stopped service is started. <paramref name="reason"/>
    /// names what triggered the check and heads a repair message.
    /// </summary>
    public static Task<FamilySafetyServiceRepairResult> EnsureRestoredAndRunningAsync(string reason, CancellationToken cancellationToken) =>
        OperatingSystem.IsWindows()
            ? EnsureRestoredAndRunningAsync(reason, new WindowsFamilySafetyService(), cancellationToken)
            : Task.FromResult(new FamilySafetyServiceRepairResult(false, false, false, "The Parental Controls service exists only on Windows."));

    internal static async Task<FamilySafetyServiceRepairResult> EnsureRestoredAndRunningAsync(string reason, IFamilySafetyService service, CancellationToken cancellationToken)
    {
        var repairAttempted = false;
        var restoreMessage = string.Empty;
        if (!service.IsServiceEntryIntact())
        {
            repairAttempted = true;
            var restore = service.RestoreServiceEntry();
            restoreMessage = $"{reason}: {restore.Message} ";
            if (!restore.Succeeded)
            {
                return new FamilySafetyServiceRepairResult(false, true, false, restoreMessage.Trim());
            }
        }

        try
        {
            var status = service.Status;
            if (status == ServiceControllerStatus.Running)
            {
                return new FamilySafetyServiceRepairResult(true, repairAttempted, false, restoreMessage + "WpcMonSvc is running.");
            }

            if (status is not (ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending))
            {
                service.Start();
            }

            await Task.Run(() => service.WaitForRunning(StartTimeout), cancellationToken);
            return new FamilySafetyServiceRepairResult(true, repairAttempted, true, restoreMessage + "WpcMonSvc was started.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException)
        {
            // A service entry restored in the registry is seen by the service manager only after a restart.
            return new FamilySafetyServiceRepairResult(false, repairAttempted, true, restoreMessage + "WpcMonSvc could not be started: " + exception.Message);
        }
    }

    /// <summary>The service's registry entry and the service manager, as Windows has them.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class WindowsFamilySafetyService : IFamilySafetyService
    {
        public ServiceControllerStatus Status
        {
            get
            {
                using var service = new ServiceController(ServiceName);
                return service.Status;
            }
        }

        /// <summary>The entry names its host image and service DLL and is not disabled.</summary>
        public bool IsServiceEntryIntact()
        {
            using var serviceKey = Registry.LocalMachine.OpenSubKey(ServiceSubKeyPath);
            using var parametersKey = serviceKey?.OpenSubKey("Parameters");
            return serviceKey?.GetValue("ImagePath") is string { Length: > 0 }
                && parametersKey?.GetValue("ServiceDll") is string { Length: > 0 }
                && serviceKey.GetValue("Start") is not DisabledStartValue;
        }

        public FamilySafetyServiceRegistryRestoreResult RestoreServiceEntry() => FamilySafetyServiceRegistryBackup.RestoreBaseline();

        public void Start()
        {
            using var service = new ServiceController(ServiceName);
            service.Start();
        }

        public void WaitForRunning(TimeSpan timeout)
        {
            using var service = new ServiceController(ServiceName);
            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }
    }
}

/// <summary>The calls the repair makes on WpcMonSvc: its registry entry and the service manager.</summary>
internal interface IFamilySafetyService
{
    ServiceControllerStatus Status { get; }
    bool IsServiceEntryIntact();
    FamilySafetyServiceRegistryRestoreResult RestoreServiceEntry();
    void Start();
    void WaitForRunning(TimeSpan timeout);
}
