using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SolleTor.Keeper.MR.Services;

namespace SolleTor.Tests.MR;

public sealed class MonitorStateTests
{
    private const string ChildSid = "S-1-5-21-7";
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task DiagnosticsRotateAtTheSizeLimitAndKeepOnlyTheRetainedFiles()
    {
        var options = MrTestHost.Options(value =>
        {
            value.DiagnosticsMaxFileBytes = 300;
            value.DiagnosticsRetainedFileCount = 2;
        });
        var diagnostics = new MonitorDiagnostics(options);

        for (var i = 0; i < 20; i++)
        {
            await diagnostics.WriteAsync("tick", new { index = i });
        }

        var folder = Path.GetDirectoryName(diagnostics.FilePath)!;
        Assert.Equal(["monitor.1.jsonl", "monitor.2.jsonl", "monitor.jsonl"], Directory.GetFiles(folder).Select(file => Path.GetFileName(file)).Order().ToArray());
        var lines = File.ReadAllLines(diagnostics.FilePath);
        Assert.All(Directory.GetFiles(folder), file => Assert.True(new FileInfo(file).Length <= 300));
        using var last = JsonDocument.Parse(lines[^1]);
        Assert.Equal("tick", last.RootElement.GetProperty("event").GetString());
        Assert.Equal(19, last.RootElement.GetProperty("payload").GetProperty("index").GetInt32());
    }

    [Fact]
    public async Task ARestartKeepsTheChildsUnlockCountInsteadOfGrantingAFreshGrace()
    {
        var options = MrTestHost.Options();
        var exhausted = new PolicyCoreStatusSnapshot
        {
            Targets = [new PolicyCoreStatusTarget { TargetKind = "screen_time", TrackingKey = "screen:device", DailyLimitSeconds = 3600, State = "blocked" }]
        };
        DeviceLockCoordinator Coordinator() => new(
            new CompanionSubscriptionHub(),
            options,
            new MonitorDiagnostics(options),
            new ManualClock(Start),
            NullLogger<DeviceLockCoordinator>.Instance,
            new DeviceLockStateStore(options));

        var coordinator = Coordinator();
        await coordinator.EvaluateAsync(ChildSid, false, true, exhausted, Start, CancellationToken.None);
        await coordinator.EvaluateAsync(ChildSid, false, true, exhausted, Start.AddSeconds(2), CancellationToken.None);
        var grace = await coordinator.EvaluateAsync(ChildSid, true, false, exhausted, Start.AddSeconds(10), CancellationToken.None);
        var afterRestart = await Coordinator().EvaluateAsync(ChildSid, true, false, exhausted, Start.AddSeconds(20), CancellationToken.None);

        Assert.Equal((false, 1), (grace!.ShouldLockNow, grace.UnlockCount));
        Assert.Equal((grace.CommandId, false, 1, grace.LockAtUtc), (afterRestart!.CommandId, afterRestart.ShouldLockNow, afterRestart.UnlockCount, afterRestart.LockAtUtc));
    }
}
