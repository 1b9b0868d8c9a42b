using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;

#pragma warning disable CA1416 // Every action runs behind the OperatingSystem.IsWindows() check in ExecuteAsync.

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Runs the repairs that KeeperDiagnosticAnalyzer suggests (and the service and recovery actions the
/// Keeper's pages and setup ask for) with the Windows tools and APIs each one needs. A failed repair
/// comes back as a result with Succeeded false, not as an exception.
/// </summary>
public sealed class WindowsRepairExecutor : IRepairExecutor
{
    private static readonly TimeSpan ServiceWaitTimeout = TimeSpan.FromSeconds(30);

    public async Task<RepairExecutionResult> ExecuteAsync(
        RepairActionDefinition action,
        IProgress<RepairExecutionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var target = action.Target.Trim();
        Func<Task<string>>? run = action.ActionKey.Trim().ToLowerInvariant() switch
        {
            "sfc-scan" => () => RunToolsAsync(progress, cancellationToken, ("sfc.exe", ["/scannow"])),
            "repair-family-safety-windows-components" => () => RunToolsAsync(
                progress,
                cancellationToken,
                ("DISM.exe", ["/Online", "/Cleanup-Image", "/RestoreHealth"]),
                ("sfc.exe", ["/scannow"])),
            "disable-local-account" => () => Task.FromResult(DisableLocalAccount(target)),
            "remove-account-from-administrators" => () => Task.FromResult(RemoveFromAdministrators(target)),
            "install-monitor-service" or "install-companion-service" => () => InstallServiceAsync(target, progress, cancellationToken),
            "start-monitor-service" or "start-companion-service" or "start-service" => () => Task.FromResult(StartService(target)),
            "stop-service" => () => Task.FromResult(StopService(target)),
            "restart-monitor-service" => () => Task.FromResult(StopService(target) + " " + StartService(target)),
            "set-monitor-service-automatic" or "set-service-automatic" => () => SetServiceStartAsync(target, "auto", progress, cancellationToken),
            "set-service-disabled" => () => SetServiceStartAsync(target, "disabled", progress, cancellationToken),
            "enable-scheduled-task" => () => RunToolsAsync(progress, cancellationToken, ("schtasks.exe", ["/Change", "/TN", target, "/ENABLE"])),
            "restore-family-safety-service-registry" => () => Task.FromResult(RestoreFamilySafetyServiceRegistry(target)),
            "disable-windows-recovery-environment" => () => RunToolsAsync(progress, cancellationToken, ("reagentc.exe", ["/disable"])),
            "enable-windows-recovery-environment" => () => RunToolsAsync(progress, cancellationToken, ("reagentc.exe", ["/enable"])),
            "open-bitlocker-settings" => () => Task.FromResult(OpenBitLockerSettings()),
            // The new password is asked of the parent and passed to SetLocalAccountPasswordAsync.
            "set-local-account-password" => () => throw new InvalidOperationException($"Set the new password of '{target}' from its repair."),
            _ => null
        };

        if (run is null)
        {
            return Result(action.ActionKey, target, false, $"'{action.ActionKey}' is not a repair this computer can run.");
        }

        if (!OperatingSystem.IsWindows())
        {
            return Result(action.ActionKey, target, false, "Repairs run on Windows only.");
        }

        try
        {
            progress?.Report(new RepairExecutionProgress(0, $"Running {action.Title}..."));
            return Result(action.ActionKey, target, true, await run());
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Result(action.ActionKey, target, false, exception.Message, SystemErrorCode(exception));
        }
    }

    public Task<RepairExecutionResult> SetLocalAccountPasswordAsync(
        string userName,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        const string actionKey = "set-local-account-password";
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(Result(actionKey, userName, false, "Repairs run on Windows only."));
        }

        try
        {
            using var context = new PrincipalContext(ContextType.Machine);
            using var user = FindUser(context, userName);
            user.SetPassword(newPassword);
            user.Save();
            return Task.FromResult(Result(actionKey, userName, true, $"The password of '{userName}' was changed."));
        }
        catch (Exception exception)
        {
            return Task.FromResult(Result(actionKey, userName, false, exception.Message, SystemErrorCode(exception)));
        }
    }

    /// <summary>
    /// The Windows error code an exception carries (its own, or its inner exception's), or null.
    /// </summary>
    public static int? SystemErrorCode(Exception exception) => exception switch
    {
        Win32Exception win32 => win32.NativeErrorCode,
        ExternalException external => external.ErrorCode,
        { InnerException: { } inner } => SystemErrorCode(inner),
        _ => null
    };

    private static RepairExecutionResult Result(string actionKey, string target, bool succeeded, string message, int? errorCode = null)
        => new() { ActionKey = actionKey, Target = target, Succeeded = succeeded, Message = message, ErrorCode = errorCode };

    private static UserPrincipal FindUser(PrincipalContext context, string userName)
        => UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName.Trim())
           ?? throw new InvalidOperationException($"The local account '{userName}' was not found.");

    private static string DisableLocalAccount(string userName)
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var user = FindUser(context, userName);
        user.Enabled = false;
        user.Save();
        return $"The account '{userName}' was disabled.";
    }

    private static string RemoveFromAdministrators(string userName)
    {
        string sid;
        using (var context = new PrincipalContext(ContextType.Machine))
        using (var user = FindUser(context, userName))
        {
            sid = user.Sid.Value;
        }

        // The account service keeps at least one other enabled administrator.
        new WindowsLocalAccountService().RemoveFromAdministrators(sid);
        return $"'{userName}' is no longer in the Administrators group.";
    }

    private static async Task<string> InstallServiceAsync(
        string serviceName,
        IProgress<RepairExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The service programs are installed beside the Keeper, named after their service.
        var executablePath = Path.Combine(AppContext.BaseDirectory, serviceName + ".exe");
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException($"{executablePath} was not found.", executablePath);
        }

        await RunToolsAsync(progress, cancellationToken, ("sc.exe", ["create", serviceName, "binPath=", $"\"{executablePath}\"", "start=", "auto"]));
        return $"{serviceName} was installed. {StartService(serviceName)}";
    }

    private static async Task<string> SetServiceStartAsync(
        string serviceName,
        string startMode,
        IProgress<RepairExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        await RunToolsAsync(progress, cancellationToken, ("sc.exe", ["config", serviceName, "start=", startMode]));
        return $"{serviceName} startup is set to {startMode}.";
    }

    private static string StartService(string serviceName)
    {
        using var service = new ServiceController(serviceName);
        if (service.Status != ServiceControllerStatus.Running)
        {
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, ServiceWaitTimeout);
        }

        return $"{serviceName} is running.";
    }

    private static string StopService(string serviceName)
    {
        using var service = new ServiceController(serviceName);
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceWaitTimeout);
        }

        return $"{serviceName} is stopped.";
    }

    private static string RestoreFamilySafetyServiceRegistry(string serviceName)
    {
        var restore = FamilySafetyServiceRegistryBackup.RestoreBaseline();
        if (!restore.Succeeded)
        {
            throw new InvalidOperationException(restore.Message);
        }

        try
        {
            return $"{restore.Message} {StartService(string.IsNullOrWhiteSpace(serviceName) ? "WpcMonSvc" : serviceName)}";
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            // Windows reads a recreated service entry at the next start of the computer.
            return $"{restore.Message} The service did not start yet ({exception.Message}); restart Windows to load it.";
        }
    }

    private static string OpenBitLockerSettings()
    {
        Process.Start(Path.Combine(Environment.SystemDirectory, "control.exe"), ["/name", "Microsoft.BitLockerDriveEncryption"]).Dispose();
        return "BitLocker Drive Encryption settings are open.";
    }

    /// <summary>
    /// Runs each tool from the system folder in turn, reporting its output lines, and stops at the
    /// first one that ends with a nonzero exit code (thrown as a Win32Exception with that code).
    /// </summary>
    private static async Task<string> RunToolsAsync(
        IProgress<RepairExecutionProgress>? progress,
        CancellationToken cancellationToken,
        params (string FileName, string[] Arguments)[] tools)
    {
        var lastLine = string.Empty;
        for (var index = 0; index < tools.Length; index++)
        {
            var (fileName, arguments) = tools[index];
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, fileName), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // sfc writes UTF-16 when its output is redirected.
                StandardOutputEncoding = fileName == "sfc.exe" ? Encoding.Unicode : null
            };

            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"{fileName} did not start.");
            var percentBase = 100.0 * index / tools.Length;
            void OnLine(object sender, DataReceivedEventArgs line)
            {
                var text = line.Data?.Replace("\0", string.Empty).Trim();
                if (!string.IsNullOrEmpty(text))
                {
                    lastLine = text;
                    progress?.Report(new RepairExecutionProgress(percentBase, $"Running {fileName}...", text));
                }
            }

            process.OutputDataReceived += OnLine;
            process.ErrorDataReceived += OnLine;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw;
            }

            if (process.ExitCode != 0)
            {
                throw new Win32Exception(process.ExitCode, $"{fileName} ended with exit code {process.ExitCode}. {lastLine}".Trim());
            }
        }

        return string.IsNullOrEmpty(lastLine) ? "Done." : lastLine;
    }
}
