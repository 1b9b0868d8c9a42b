using System.ComponentModel;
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
    public static async Task<FamilySafetyServiceRepairResult> EnsureRestoredAndRunningAsync(string reason, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new FamilySafetyServiceRepairResult(false, false, false, "The Parental Controls service exists only on Windows.");
        }

        var repairAttempted = false;
        var restoreMessage = string.Empty;
        if (!IsServiceEntryIntact())
        {
            repairAttempted = true;
            var restore = FamilySafetyServiceRegistryBackup.RestoreBaseline();
            restoreMessage = $"{reason}: {restore.Message} ";
            if (!restore.Succeeded)
            {
                return new FamilySafetyServiceRepairResult(false, true, false, restoreMessage.Trim());
            }
        }

        using var service = new ServiceController(ServiceName);
        try
        {
            if (service.Status == ServiceControllerStatus.Running)
            {
                return new FamilySafetyServiceRepairResult(true, repairAttempted, false, restoreMessage + "WpcMonSvc is running.");
            }

            if (service.Status is not (ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending))
            {
                service.Start();
            }

            await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, StartTimeout), cancellationToken);
            return new FamilySafetyServiceRepairResult(true, repairAttempted, true, restoreMessage + "WpcMonSvc was started.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException)
        {
            // A service entry restored in the registry is seen by the service manager only after a restart.
            return new FamilySafetyServiceRepairResult(false, repairAttempted, true, restoreMessage + "WpcMonSvc could not be started: " + exception.Message);
        }
    }

    /// <summary>The entry names its host image and service DLL and is not disabled.</summary>
    private static bool IsServiceEntryIntact()
    {
        using var serviceKey = Registry.LocalMachine.OpenSubKey(ServiceSubKeyPath);
        using var parametersKey = serviceKey?.OpenSubKey("Parameters");
        return serviceKey?.GetValue("ImagePath") is string { Length: > 0 }
            && parametersKey?.GetValue("ServiceDll") is string { Length: > 0 }
            && serviceKey.GetValue("Start") is not DisabledStartValue;
    }
}
