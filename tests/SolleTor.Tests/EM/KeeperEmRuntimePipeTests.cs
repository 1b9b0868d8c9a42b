using System.Collections.Concurrent;
using SolleTor.Keeper.EM.Core;
using SolleTor.Keeper.EM.Services;
using SolleTor.Keeper.MR.Services;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;
using SolleTor.Tests.MR;
using SolleTor.Tests.Windows;

namespace SolleTor.Tests.EM;

/// <summary>
/// The EM app's runtime and pipe client (as MainPage joins them) against the MR service's pipe
/// server. Off Windows the server knows the caller by its user name, so the tests are the child.
/// </summary>
public sealed class KeeperEmRuntimePipeTests(RemoteApiStubFixture remote) : IClassFixture<RemoteApiStubFixture>
{
    private static readonly string Child = Environment.UserName;

    [Fact]
    public async Task The_runtime_locks_on_the_services_command_and_acks_it_then_alerts_a_pushed_warning_and_closes_a_process()
    {
        await using var mr = await MrService.StartAsync(new() { ["Monitoring:EnableCompanionDebugCommands"] = "true" });
        // A demo warning given a minute ago has run out: the first snapshot carries the lock.
        await mr.Get<DeviceLockCoordinator>().ExecuteDebugCommandAsync(Child, "debug_warning", 1, null, DateTimeOffset.UtcNow.AddMinutes(-1), default);
        var app = new RecordingApp(MonitorPipeClient.Client);
        using var stop = new CancellationTokenSource();
        var run = new KeeperEmRuntime(app, app, app, new KeeperEmRuntimeOptions(string.Empty, 0), app).RunAsync(stop.Token);

        await app.Until(run, "device_lock_ack: Device lock acknowledged.");
        mr.Get<CompanionNotificationStore>().Enqueue(new CompanionNotification { UserSid = Child, Kind = "warning", AppName = "Minecraft", RemainingSeconds = 300 });
        mr.Get<CompanionProcessCloseStore>().Enqueue(Child, new CompanionProcessCloseCommand { CommandId = "close-1", ProcessId = 42 });
        await app.Until(run, "close 42");
        stop.Cancel();

        Assert.Equal(["alert device_lock: Device locking", "lock", "device_lock_ack: Device lock acknowledged."], app.Seen.Take(3));
        Assert.Contains("alert warning: Minecraft warning", app.Seen);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    [Fact]
    public async Task The_apps_request_for_more_time_on_an_app_reaches_the_service_and_goes_to_the_parent()
    {
        var device = MrService.Enroll(remote.State, Child);
        await using var mr = await MrService.StartAsync(MrService.RemoteSync(remote.BaseUrl, device));

        var reply = await MonitorPipeClient.SendScreenTimeRequestAsync("minecraft", 20, CancellationToken.None);

        Assert.Equal("sent", reply!.ControlResult!.Outcome);
        var sent = Assert.Single(device.Uploads["time-requests"]);
        Assert.Equal(("app", "minecraft", 20), (sent.GetProperty("target_kind").GetString(), sent.GetProperty("tracking_key").GetString(), sent.GetProperty("requested_minutes").GetInt32()));
    }

    /// <summary>
    /// The tray app's side of the runtime, recorded in order: alerts, locks, window closes, and the
    /// service's answers to what the runtime sends through the pipe client it wraps.
    /// </summary>
    private sealed class RecordingApp(ICompanionClient pipe) : ICompanionClient, IKeeperEmAlertSink, IDeviceLocker, IWindowCloser
    {
        public ConcurrentQueue<string> Seen { get; } = new();

        public Action<string>? OnDiagnosticLog { get; set; }

        public async Task<CompanionPipeResponse> SendAsync(CompanionPipeRequest request, CancellationToken cancellationToken)
        {
            var reply = await pipe.SendAsync(request, cancellationToken);
            Seen.Enqueue($"{request.Command}: {reply?.ControlResult?.Message}");
            return reply!;
        }

        public IAsyncEnumerable<CompanionPipeResponse> SubscribeAsync(CancellationToken cancellationToken) => pipe.SubscribeAsync(cancellationToken);

        public Task ShowAsync(KeeperEmAlert alert, CancellationToken cancellationToken)
        {
            Seen.Enqueue($"alert {alert.Kind}: {alert.Title}");
            return Task.CompletedTask;
        }

        public Task ShowGuidanceAsync(CompanionGuidanceMessage guidance, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task<DeviceLockResult> LockAsync(string userSid, int sessionId, string reason, CancellationToken cancellationToken)
        {
            Seen.Enqueue("lock");
            return Task.FromResult(DeviceLockResult.Requested("locked"));
        }

        public Task<int> CloseWindowsForProcessAsync(int processId, CancellationToken cancellationToken)
        {
            Seen.Enqueue($"close {processId}");
            return Task.FromResult(1);
        }

        /// <summary>Waits up to ten seconds for <paramref name="entry"/>; a runtime that ended shows why.</summary>
        public async Task Until(Task run, string entry)
        {
            for (var wait = 0; wait < 100 && !Seen.Contains(entry) && !run.IsCompleted; wait++)
            {
                await Task.Delay(100);
            }

            if (run.IsCompleted)
            {
                await run;
            }

            Assert.Contains(entry, Seen);
        }
    }
}
