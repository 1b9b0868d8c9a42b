using SolleTor.Keeper.MR.Services;

namespace SolleTor.Tests.MR;

public sealed class WebGuardSupervisionTests
{
    private const string ChildSid = "S-1-5-21-7";
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(90);

    [Fact]
    public async Task ABrowserWhoseExtensionFellSilentIsBlockedOnlyPastItsGrace()
    {
        var options = MrTestHost.Options();
        var store = new WebGuardLivenessStore(options, new ManualClock(Start));
        Assert.True(WebGuardSupervisionRules.TryGetSupervisedBrowser("MSEdge.exe", out var browser));

        Assert.Equal(WebGuardLivenessEdge.Armed, await store.RecordBeatAsync(ChildSid, browser, "1.0", Start, Grace, CancellationToken.None));
        var live = Decide(store.GetStatus(ChildSid, browser, Start.AddSeconds(90), Grace), [Start], Start.AddSeconds(90));
        var silent = store.GetStatus(ChildSid, browser, Start.AddSeconds(91), Grace);
        var launchedNow = Decide(silent, [Start.AddSeconds(60)], Start.AddSeconds(91));
        var runningLong = Decide(silent, [Start.AddSeconds(60), Start.AddSeconds(-600)], Start.AddSeconds(91));

        Assert.Equal(WebGuardSupervisionOutcome.Live, live);
        Assert.Equal(WebGuardSupervisionOutcome.JustLaunched, launchedNow);
        Assert.Equal(WebGuardSupervisionOutcome.Unsupervised, runningLong);
        Assert.True(WebGuardSupervisionRules.ShouldBlock(runningLong));
        // After a restart the pair stays armed but must beat again before it counts as live.
        var restarted = new WebGuardLivenessStore(options, new ManualClock(Start));
        Assert.Equal(WebGuardLivenessStatus.AwaitingFirstBeat, restarted.GetStatus(ChildSid, browser, Start.AddSeconds(91), Grace));
        Assert.Equal(WebGuardLivenessEdge.Recovered, await store.RecordBeatAsync(ChildSid, browser, "1.0", Start.AddSeconds(200), Grace, CancellationToken.None));
    }

    [Theory]
    [InlineData(WebGuardLivenessStatus.NeverArmed, true, WebGuardSupervisionOutcome.NeverArmed)]
    [InlineData(WebGuardLivenessStatus.AwaitingFirstBeat, true, WebGuardSupervisionOutcome.AwaitingFirstBeat)]
    [InlineData(WebGuardLivenessStatus.Silent, false, WebGuardSupervisionOutcome.HostUnavailable)]
    public void OnlyAnArmedSilentPairWithAHealthyHostIsUnsupervised(WebGuardLivenessStatus status, bool hostHealthy, WebGuardSupervisionOutcome expected)
    {
        var outcome = WebGuardSupervisionRules.Evaluate(status, [Start.AddHours(-1)], Start, Grace, hostHealthy);

        Assert.Equal(expected, outcome);
        Assert.False(WebGuardSupervisionRules.ShouldBlock(outcome));
    }

    [Fact]
    public void AProcessWithUnknownStartTimeCountsAsPastGraceAndNoProcessAsJustLaunched()
    {
        Assert.Equal(WebGuardSupervisionOutcome.Unsupervised, WebGuardSupervisionRules.Evaluate(WebGuardLivenessStatus.Silent, [Start, null], Start, Grace));
        Assert.Equal(WebGuardSupervisionOutcome.JustLaunched, WebGuardSupervisionRules.Evaluate(WebGuardLivenessStatus.Silent, [], Start, Grace));
        Assert.False(WebGuardSupervisionRules.TryGetSupervisedBrowser("firefox.exe", out _));
    }

    [Fact]
    public void ASweepMustListenStrictlyLongerThanTheGrace()
    {
        Assert.False(WebGuardSupervisionRules.HasBeenListeningLongEnough(Start, Start.AddSeconds(90), Grace));
        Assert.True(WebGuardSupervisionRules.HasBeenListeningLongEnough(Start, Start.AddSeconds(91), Grace));
    }

    private static WebGuardSupervisionOutcome Decide(WebGuardLivenessStatus status, DateTimeOffset?[] created, DateTimeOffset now)
        => WebGuardSupervisionRules.Evaluate(status, created, now, Grace);
}
