using SolleTor.Keeper.MR.Services;

namespace SolleTor.Tests.MR;

public sealed class SoftTerminationTests
{
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void GateGivesAQuotaBlockItsGraceThenLetsItClose()
    {
        var gate = new SoftTerminationGate(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5), ["blocked_quota_exhausted"]);

        var first = gate.Evaluate("sid|game|42", "blocked_quota_exhausted", Start);
        var again = gate.Evaluate("sid|game|42", "blocked_quota_exhausted", Start.AddSeconds(10));
        var late = gate.Evaluate("sid|game|42", "blocked_quota_exhausted", Start.AddSeconds(30));

        Assert.Equal((SoftTerminationDecision.Scheduled, TimeSpan.FromSeconds(30)), (first.Decision, first.Remaining));
        Assert.Equal((SoftTerminationDecision.Pending, TimeSpan.FromSeconds(20)), (again.Decision, again.Remaining));
        Assert.Equal(SoftTerminationDecision.GraceElapsed, late.Decision);
        // An earlier, out-of-order signal cannot reopen an elapsed grace.
        Assert.Equal(SoftTerminationDecision.GraceElapsed, gate.Evaluate("sid|game|42", "blocked_quota_exhausted", Start.AddSeconds(5)).Decision);
        // A key quiet past the stale threshold starts a new grace.
        Assert.Equal(SoftTerminationDecision.Scheduled, gate.Evaluate("sid|game|42", "blocked_quota_exhausted", Start.AddMinutes(6)).Decision);
    }

    [Theory]
    [InlineData(30, "blocked_schedule")]
    [InlineData(30, "")]
    [InlineData(0, "blocked_quota_exhausted")]
    public void OtherReasonsOrNoDelayCloseAtOnce(int delaySeconds, string reason)
    {
        var gate = new SoftTerminationGate(TimeSpan.FromSeconds(delaySeconds), TimeSpan.FromMinutes(5), ["blocked_quota_exhausted"]);

        Assert.Equal(SoftTerminationDecision.TerminateImmediately, gate.Evaluate("sid|game|42", reason, Start).Decision);
    }

    [Fact]
    public void RelaunchSpamEscalatesAtTheThresholdWithinTheWindow()
    {
        var tracker = new RelaunchSpamTracker(TimeSpan.FromSeconds(60), threshold: 3);

        Assert.False(tracker.Record("sid|game", Start).IsEscalated);
        Assert.False(tracker.Record("SID|GAME", Start.AddSeconds(10)).IsEscalated);
        Assert.Equal(new RelaunchSpamAssessment(3, true), tracker.Record("sid|game", Start.AddSeconds(20)));
        // 70 s in, the first launch has left the window; one 60 s old still counts.
        Assert.Equal(new RelaunchSpamAssessment(3, true), tracker.Record("sid|game", Start.AddSeconds(70)));
        Assert.Equal(new RelaunchSpamAssessment(2, false), tracker.Record("sid|game", Start.AddSeconds(100)));
    }

    [Fact]
    public void RelaunchSpamTrackingIsOffWithoutAThreshold()
    {
        var tracker = new RelaunchSpamTracker(TimeSpan.FromSeconds(60), threshold: 0);

        for (var i = 0; i < 5; i++)
        {
            Assert.Equal(new RelaunchSpamAssessment(0, false), tracker.Record("sid|game", Start.AddSeconds(i)));
        }
    }
}
