using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SolleTor.Keeper.MR.Options;
using SolleTor.Keeper.MR.Services;

namespace SolleTor.Tests.MR;

public sealed class TamperResistantClockTests
{
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private static (TamperResistantClock Clock, MonitorDiagnostics Diagnostics) Create(IOptions<MonitoringOptions> options, ManualClock raw, ServerTimeObserver? server = null)
    {
        var diagnostics = new MonitorDiagnostics(options);
        var clock = new TamperResistantClock(
            raw,
            new TamperResistantClockStateStore(options),
            server ?? new ServerTimeObserver(raw),
            diagnostics,
            options,
            NullLogger<TamperResistantClock>.Instance);
        return (clock, diagnostics);
    }

    [Fact]
    public async Task AClockMovedBackIsRefusedAndReportedAndStaysRefusedAfterARestart()
    {
        var options = MrTestHost.Options();
        var raw = new ManualClock(Start, monotonicMilliseconds: 1_000_000);
        var (clock, diagnostics) = Create(options, raw);

        raw.Advance(TimeSpan.FromMinutes(10));
        raw.UtcNow -= TimeSpan.FromDays(1);
        await clock.SampleAsync(CancellationToken.None, forcePersist: true);

        Assert.Equal(Start.AddMinutes(10), clock.UtcNow);
        var log = await File.ReadAllTextAsync(diagnostics.FilePath);
        Assert.Contains("\"clock_tamper_detected\"", log);
        Assert.Contains("backward_never_accepted", log);

        // Restarted with the wall clock still a day back and the uptime counter reset.
        var (restarted, _) = Create(options, new ManualClock(Start.AddDays(-1), monotonicMilliseconds: 0));
        Assert.Equal(Start.AddMinutes(10), restarted.UtcNow);
    }

    [Fact]
    public async Task OfflineForwardDriftIsAbsorbedOnlyWithinTheEarnedBudget()
    {
        // 3600 s an hour lets the wall clock run ahead by up to the elapsed time.
        var options = MrTestHost.Options(value => value.ClockOfflineForwardDriftBudgetSecondsPerHour = 3600);
        var raw = new ManualClock(Start);
        var (clock, diagnostics) = Create(options, raw);

        raw.Advance(TimeSpan.FromMinutes(10));
        raw.UtcNow += TimeSpan.FromMinutes(5);
        await clock.SampleAsync(CancellationToken.None);
        Assert.Equal(Start.AddMinutes(15), clock.UtcNow);

        raw.Advance(TimeSpan.FromMinutes(1));
        raw.UtcNow += TimeSpan.FromHours(1);
        await clock.SampleAsync(CancellationToken.None);
        Assert.Equal(Start.AddMinutes(16), clock.UtcNow);
        Assert.Contains("\"clock_tamper_detected\"", await File.ReadAllTextAsync(diagnostics.FilePath));
    }

    [Fact]
    public async Task AFreshServerDateReanchorsTrustedTimeForward()
    {
        var options = MrTestHost.Options();
        var raw = new ManualClock(Start, monotonicMilliseconds: 5_000);
        var server = new ServerTimeObserver(raw);
        var (clock, _) = Create(options, raw, server);

        server.Observe(Start.AddHours(2));
        raw.Advance(TimeSpan.FromSeconds(30));
        await clock.SampleAsync(CancellationToken.None);

        Assert.Equal(Start.AddHours(2).AddSeconds(30), clock.UtcNow);
    }
}
