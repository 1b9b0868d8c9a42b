using System.ComponentModel;
using System.ServiceProcess;
using Microsoft.Extensions.Logging.Abstractions;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.MR.Services;
using SolleTor.Keeper.RS;
using SolleTor.Keeper.Windows;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;
using SolleTor.Monitor.NamedPipes;
using SolleTor.Tests.MR;

namespace SolleTor.Tests.RS;

public sealed class RsServiceTests
{
    // Off Windows the MR pipe server takes the caller's user name as its id: this process is the child.
    private static readonly string Child = Environment.UserName;

    [Fact]
    public async Task A_blocked_childs_notice_reaches_the_mr_pipe_and_is_shown_only_from_the_rs_guard()
    {
        await using var mr = await MrService.StartAsync();
        var target = new ChildProcessGuardTarget(4321, "chrome.exe", @"C:\Program Files\Google\Chrome\Application\chrome.exe", Child, Child);
        var evaluation = new ChildProcessGuardEvaluator(() => true, () => true, () => [], () => false, () => [], () => []).Evaluate(target.ProcessName, target.ExecutablePath);
        var log = new JsonlTransactionLog(RsTransactionLog.FilePrefix, [Directory.CreateTempSubdirectory("rs").FullName], createMissingDirectories: true);

        // The guard's hand-off over the MR pipe; this test process is not the RS service, so the MR turns it away.
        var handoff = new ChildBlockNoticeHandoff(new NamedPipeCompanionClient(".", "SolleTor.Keeper.MR.Pipe"), log, ChildBlockNoticeHandoff.DefaultReplyTimeout);
        Assert.Equal("rejected", await handoff.HandOffAsync(target, evaluation));
        Assert.Contains("rejected_untrusted_reporter", await File.ReadAllTextAsync(mr.Get<MonitorDiagnostics>().FilePath));

        // The same notice from the caller the Windows pipe server sees for the RS service reaches the child.
        var rs = new CompanionClientContext("S-1-5-18", 4000, "SolleTor.Keeper.RS", 0);
        var reply = await mr.Get<ICompanionServiceEndpoint>().SendAsync(rs, ChildBlockNoticeHandoff.BuildRequest(target, evaluation), CancellationToken.None);
        Assert.Equal("notified", reply.ControlResult!.Message);
        var status = await new NamedPipeCompanionClient().SendAsync(new CompanionPipeRequest { Command = "poll" }, CancellationToken.None);
        var notice = Assert.Single(status!.Notifications);
        Assert.Equal(("child_execution_blocked", "Google Chrome", ChildProcessGuardRules.BrowserLimit), (notice.Kind, notice.AppName, notice.TrackingKey));
        Assert.Contains("Use Microsoft Edge instead", notice.Message);
    }

    [Fact]
    public async Task The_monitor_starts_a_stopped_service_and_restores_a_disabled_one_before_starting_it()
    {
        var stopped = await CheckAsync(new WpcMonSvc(disabled: false));
        Assert.Equal((true, false, true, "WpcMonSvc was started."), (stopped.IsHealthy, stopped.RepairAttempted, stopped.StartAttempted, stopped.Message));

        var disabled = await CheckAsync(new WpcMonSvc(disabled: true));
        Assert.Equal((true, true, true), (disabled.IsHealthy, disabled.RepairAttempted, disabled.StartAttempted));
        Assert.Equal("test: entry restored WpcMonSvc was started.", disabled.Message);
    }

    private static async Task<FamilySafetyServiceRepairResult> CheckAsync(WpcMonSvc service)
    {
        using var monitor = new FamilySafetyServiceMonitor(NullLogger.Instance, (reason, token) => FamilySafetyServiceRepair.EnsureRestoredAndRunningAsync(reason, service, token));
        var checkedOnce = new TaskCompletionSource<FamilySafetyServiceRepairEventArgs>();
        monitor.RepairChecked += (_, args) => checkedOnce.TrySetResult(args);
        monitor.QueueCheck("test");
        return (await checkedOnce.Task.WaitAsync(TimeSpan.FromSeconds(10))).Result;
    }

    /// <summary>The service manager refuses to start a disabled service; a start makes it run.</summary>
    private sealed class WpcMonSvc(bool disabled) : IFamilySafetyService
    {
        public ServiceControllerStatus Status { get; private set; } = ServiceControllerStatus.Stopped;

        public bool IsServiceEntryIntact() => !disabled;

        public FamilySafetyServiceRegistryRestoreResult RestoreServiceEntry()
        {
            disabled = false;
            return new(true, "entry restored");
        }

        public void Start() => Status = disabled ? throw new Win32Exception(1058, "The service is disabled.") : ServiceControllerStatus.Running;

        public void WaitForRunning(TimeSpan timeout)
        {
            if (Status != ServiceControllerStatus.Running)
            {
                throw new System.ServiceProcess.TimeoutException();
            }
        }
    }
}
