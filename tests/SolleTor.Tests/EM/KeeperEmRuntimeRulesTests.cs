using SolleTor.Keeper.EM.Core;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Tests.EM;

public sealed class KeeperEmRuntimeRulesTests
{
    [Fact]
    public async Task A_lock_alerts_once_locks_once_and_is_acked_once_a_failed_lock_is_retried_and_a_cleared_lock_can_return()
    {
        var client = new RecordingClient();
        var locker = new ScriptedLocker(false, true, true);
        var sink = new RecordingSink();
        var closer = new RecordingCloser();
        var runtime = new KeeperEmRuntime(client, locker, sink, new KeeperEmRuntimeOptions("S-1-5-21-7", 3), closer);
        var close = new CompanionProcessCloseCommand { CommandId = "close-1", ProcessId = 42 };
        var lockNow = new CompanionDeviceLockCommand { CommandId = "LOCK-1", ShouldLockNow = true };

        await runtime.HandleResponseAsync(new() { DeviceLockCommand = new() { CommandId = "lock-1", RemainingSeconds = 60 }, ProcessCloseCommands = [close] }, default);
        await runtime.HandleResponseAsync(new() { DeviceLockCommand = lockNow, ProcessCloseCommands = [close] }, default);
        await runtime.HandleResponseAsync(new() { DeviceLockCommand = lockNow }, default);
        await runtime.HandleResponseAsync(new() { DeviceLockCommand = lockNow }, default);
        await runtime.HandleResponseAsync(new(), default);
        await runtime.HandleResponseAsync(new() { DeviceLockCommand = lockNow }, default);

        Assert.Equal(["device_lock", "device_lock_failed", "device_lock"], sink.Kinds);
        Assert.Equal([("S-1-5-21-7", 3), ("S-1-5-21-7", 3), ("S-1-5-21-7", 3)], locker.Calls);
        Assert.All(client.Sent, ack => Assert.Equal(("device_lock_ack", "locked", "LOCK-1"), (ack.Command, ack.Action, ack.CommandId)));
        Assert.Equal(2, client.Sent.Count);
        Assert.Equal([42], closer.ProcessIds);
    }

    private sealed class RecordingClient : ICompanionClient
    {
        public List<CompanionPipeRequest> Sent { get; } = [];
        public Action<string>? OnDiagnosticLog { get; set; }

        public Task<CompanionPipeResponse> SendAsync(CompanionPipeRequest request, CancellationToken cancellationToken)
        {
            Sent.Add(request);
            return Task.FromResult(new CompanionPipeResponse());
        }

        public IAsyncEnumerable<CompanionPipeResponse> SubscribeAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    private sealed class ScriptedLocker(params bool[] results) : IDeviceLocker
    {
        public List<(string, int)> Calls { get; } = [];

        public Task<DeviceLockResult> LockAsync(string userSid, int sessionId, string reason, CancellationToken cancellationToken)
        {
            Calls.Add((userSid, sessionId));
            return Task.FromResult(results[Calls.Count - 1] ? DeviceLockResult.Requested("ok") : DeviceLockResult.Failed("denied"));
        }
    }

    private sealed class RecordingSink : IKeeperEmAlertSink
    {
        public List<string> Kinds { get; } = [];

        public Task ShowAsync(KeeperEmAlert alert, CancellationToken cancellationToken)
        {
            Kinds.Add(alert.Kind);
            return Task.CompletedTask;
        }

        public Task ShowGuidanceAsync(CompanionGuidanceMessage guidance, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class RecordingCloser : IWindowCloser
    {
        public List<int> ProcessIds { get; } = [];

        public Task<int> CloseWindowsForProcessAsync(int processId, CancellationToken cancellationToken)
        {
            ProcessIds.Add(processId);
            return Task.FromResult(1);
        }
    }
}
