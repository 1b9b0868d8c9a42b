using System.Diagnostics;
using System.Text.Json;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Services;
using SolleTor.Monitor.Contracts;
using SolleTor.Monitor.NamedPipes;
using SolleTor.Tests.NMH;

namespace SolleTor.Tests.MR;

/// <summary>The policy engine's answers (its stand-in here) through the service's classes, as Program.cs joins them.</summary>
public sealed class PolicyEngineTests
{
    // Off Windows the pipe server takes the caller's user name from the socket as its id.
    private static readonly string Caller = Environment.UserName;

    private static RemotePolicyCommand Command(string type, string payload) => new(Guid.NewGuid(), type, JsonDocument.Parse(payload).RootElement);

    [Fact]
    public async Task A_used_up_device_limit_asks_the_childs_poll_for_the_lock_and_extra_time_gives_time_back()
    {
        await using var mr = await MrService.StartAsync();
        var document = new PolicyFileDocument { ChildPolicies = [new ChildPolicyEntry { UserSid = Caller, ScreenTime = new ScreenTimePolicy { DeviceDailyLimitMinutes = 90 } }] };
        await mr.Get<JsonFilePolicyStore>().ReplaceAsync(document, CancellationToken.None);
        await mr.Get<IRemoteDemoCommandRunner>().RunSetUsageAsync(Command("set_usage", $$"""{"subject_platform_id":"{{Caller}}","usage_seconds":5400}"""), CancellationToken.None);
        var em = new NamedPipeCompanionClient();

        var poll = await em.SendAsync(new CompanionPipeRequest { Command = "poll" }, CancellationToken.None);

        var screen = Assert.Single(poll!.Statuses);
        Assert.Equal(("screen:device", "blocked", "blocked_screen_time_exhausted", 0), (screen.TrackingKey, screen.State, screen.ReasonCode, screen.RemainingSeconds));
        Assert.True(poll.DeviceLockCommand!.ShouldLockNow);

        new RemoteCommandPolicyApplicator().Apply(document, Command("grant_extra_time", $$"""{"subject_platform_id":"{{Caller}}","tracking_key":"screen:device","minutes":15}"""), DateTimeOffset.UtcNow, "00:00");
        await mr.Get<JsonFilePolicyStore>().ReplaceAsync(document, CancellationToken.None);
        poll = await em.SendAsync(new CompanionPipeRequest { Command = "poll" }, CancellationToken.None);

        screen = Assert.Single(poll!.Statuses);
        Assert.Equal("active", screen.State);
        Assert.InRange(screen.RemainingSeconds, 880, 900);
        Assert.Null(poll.DeviceLockCommand);
    }

    [Fact]
    public async Task An_app_near_its_limit_gets_one_warning_and_past_it_its_process_is_closed()
    {
        await using var mr = await MrService.StartAsync();
        await mr.Get<JsonFilePolicyStore>().ReplaceAsync(new PolicyFileDocument
        {
            ChildPolicies = [new ChildPolicyEntry { UserSid = Caller, Policies = [new AppPolicy { App = "sleep", DisplayName = "Sleep", DailyLimitMinutes = 5 }] }]
        }, CancellationToken.None);
        using var app = Process.Start("sleep", "60");
        var loaded = await mr.Get<PolicyCoreHost>().LoadPoliciesAsync("test", CancellationToken.None);
        await mr.Get<ScreenTimeActivityTracker>().EnsureTrackedAsync(loaded, Caller, app.Id, "sleep", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, "test", false, CancellationToken.None);
        var orchestrator = mr.Get<MonitorOrchestrator>();
        var notices = mr.Get<CompanionNotificationStore>();

        await SetUsageAsync(mr, 200);
        await orchestrator.EvaluateActiveSessionsAsync(DateTimeOffset.UtcNow, CancellationToken.None);
        await orchestrator.EvaluateActiveSessionsAsync(DateTimeOffset.UtcNow, CancellationToken.None);

        var warning = Assert.Single(notices.DequeueAll(Caller));
        Assert.Equal(("warning", "sleep.exe"), (warning.Kind, warning.TrackingKey));
        Assert.InRange(warning.RemainingSeconds!.Value, 90, 100);

        await SetUsageAsync(mr, 300);
        await orchestrator.EvaluateActiveSessionsAsync(DateTimeOffset.UtcNow, CancellationToken.None);

        Assert.Equal("blocked", Assert.Single(notices.DequeueAll(Caller)).Kind);
        Assert.True(app.WaitForExit(5000));
    }

    [Fact]
    public async Task The_browser_bridge_gets_a_block_for_a_blocked_site_and_an_allow_with_the_time_left_for_a_limited_one()
    {
        await using var mr = await MrService.StartAsync();
        await mr.Get<JsonFilePolicyStore>().ReplaceAsync(new PolicyFileDocument
        {
            ChildPolicies =
            [
                new ChildPolicyEntry
                {
                    UserSid = Caller,
                    Policies =
                    [
                        new AppPolicy { App = "youtube", AppKey = "web:youtube.com", DisplayName = "YouTube", BlockedNow = true },
                        new AppPolicy { App = "wikipedia", AppKey = "web:wikipedia.org", DailyLimitMinutes = 30 }
                    ]
                }
            ]
        }, CancellationToken.None);
        // The service's first sweep hands the policy to the engine.
        await mr.Get<PolicyCoreHost>().LoadPoliciesAsync("sweep", CancellationToken.None);

        var frames = await NativeMessagingHostTests.RunHostAsync(
            NativeMessagingHostTests.Frame("""{"type":"web_visit","host":"www.youtube.com","browser":"chrome"}"""),
            NativeMessagingHostTests.Frame("""{"type":"web_visit","host":"en.wikipedia.org","browser":"chrome"}"""));

        var verdicts = frames.Select(frame => JsonDocument.Parse(frame).RootElement).ToList();
        Assert.Equal(
            [("www.youtube.com", "block"), ("en.wikipedia.org", "allow")],
            verdicts.Select(verdict => (verdict.GetProperty("host").GetString(), verdict.GetProperty("action").GetString())));
        Assert.Equal(1800, verdicts[1].GetProperty("remaining_seconds").GetInt32());
    }

    private static Task SetUsageAsync(MrService mr, int seconds) => mr.Get<IRemoteDemoCommandRunner>().RunSetUsageAsync(
        Command("set_usage", $$"""{"subject_platform_id":"{{Caller}}","tracking_key":"sleep.exe","usage_seconds":{{seconds}}}"""), CancellationToken.None);
}
