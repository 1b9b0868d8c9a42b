using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Services;

namespace SolleTor.Tests.MR;

public sealed class RemoteCommandTests
{
    private const string ChildSid = "S-1-5-21-7";
    private static readonly DateTimeOffset At = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private static RemotePolicyCommand Command(string type, string payload) => new(Guid.NewGuid(), type, JsonDocument.Parse(payload).RootElement);

    [Theory]
    [InlineData(true, "applied", true)]
    [InlineData(false, "ignored", false)]
    public async Task DemoLockCommandStartsTheChildsLockCycleOnlyWithDebugCommandsOn(bool debugCommands, string expected, bool signalled)
    {
        var options = MrTestHost.Options(value => value.EnableCompanionDebugCommands = debugCommands);
        var diagnostics = new MonitorDiagnostics(options);
        var hub = new CompanionSubscriptionHub();
        var clock = new ManualClock(At);
        var coordinator = new DeviceLockCoordinator(hub, options, diagnostics, clock, NullLogger<DeviceLockCoordinator>.Instance);
        var policyCore = new PolicyCoreHost(
            new JsonFilePolicyStore(options, NullLogger<JsonFilePolicyStore>.Instance),
            new CoreSnapshotStore(options),
            diagnostics,
            options,
            NullLogger<PolicyCoreHost>.Instance);
        var runner = new RemoteDemoCommandRunner(coordinator, policyCore, new ScreenTimeActivityTracker(policyCore, diagnostics, options), diagnostics, NullLogger<RemoteDemoCommandRunner>.Instance);
        var companion = hub.Register(ChildSid, 1);

        var result = await runner.RunAsync(Command("Device-Lock-Demo", $$"""{"child_platform_id":"{{ChildSid}}","action":"lock-now"}"""), CancellationToken.None);

        Assert.Equal(expected, result.Result);
        Assert.Equal(signalled, await companion.WaitAsync(TimeSpan.Zero, CancellationToken.None));
        // The demo now drives the child's device-lock cycle: the next poll counts as the unlock.
        var next = await coordinator.EvaluateAsync(ChildSid, true, false, new PolicyCoreStatusSnapshot(), At, CancellationToken.None);
        Assert.Equal(debugCommands, next is { ShouldLockNow: false, UnlockCount: 1 });
    }

    [Theory]
    [InlineData("device_lock_demo", """{"subject_platform_id":"S-1","action":"reboot"}""")]
    [InlineData("device_lock_demo", """{"action":"lock"}""")]
    [InlineData("device_unlock_demo", """{"subject_platform_id":"S-1"}""")]
    public void DemoParserRefusesUnsupportedActionsMissingSubjectsAndOtherCommands(string type, string payload)
    {
        Assert.Null(RemoteDemoCommandParser.Parse(type, JsonDocument.Parse(payload).RootElement));
    }

    [Fact]
    public void DemoParserDefaultsToLockAndReadsSubjectAliases()
    {
        var plan = RemoteDemoCommandParser.Parse("device_lock_demo", JsonDocument.Parse("""{"subject_platform_id":" ","user_sid":" S-1 "}""").RootElement);

        Assert.Equal(new RemoteDemoCommandPlan("S-1", "debug_lock_now"), plan);
    }

    [Fact]
    public void ExtraTimeAddsOneOverrideForTheUsageDayAndAReplayReplacesIt()
    {
        var document = Document();
        var applicator = new RemoteCommandPolicyApplicator();

        var first = applicator.Apply(document, Command("grant_extra_time", $$"""{"subject_platform_id":"{{ChildSid}}","tracking_key":"screen:device","minutes":15,"transaction_id":"t1"}"""), At, "00:00");
        applicator.Apply(document, Command("add-minutes", $$"""{"child_platform_id":"{{ChildSid}}","tracking_key":"screen:device","minutes":30,"transaction_id":"T1"}"""), At, "00:00");

        Assert.Equal("applied", first.Result);
        var entry = Assert.Single(document.ChildPolicies[0].DailyOverrides);
        Assert.Equal(("screen:device", "add_minutes", 30, At.ToLocalTime().ToString("yyyy-MM-dd")), (entry.TrackingKey, entry.OverrideType, entry.ValueMinutes, entry.AppliesToDate));
        Assert.Equal(At, document.CachedAtUtc);
    }

    [Theory]
    [InlineData("grant_extra_time", """{"subject_platform_id":"S-1-5-21-9","tracking_key":"screen:device","minutes":15}""", "rejected")]
    [InlineData("block", """{"subject_platform_id":"S-1-5-21-7","tracking_key":"screen:device"}""", "rejected")]
    [InlineData("grant_extra_time", """{"subject_platform_id":"S-1-5-21-7","tracking_key":"screen:device","minutes":0}""", "rejected")]
    [InlineData("temporary_unlock", """{"subject_platform_id":"S-1-5-21-7","tracking_key":"game.exe","unlock_until":"2025-03-01T11:00:00Z"}""", "rejected")]
    [InlineData("grant_extra_time", """{"subject_platform_id":"S-1-5-21-7","tracking_key":"screen:device","minutes":15,"applies_to_date":"2025-02-30"}""", "rejected")]
    [InlineData("reboot", """{"subject_platform_id":"S-1-5-21-7"}""", "ignored")]
    public void InvalidCommandsLeaveTheOverridesAlone(string type, string payload, string expected)
    {
        var document = Document();

        var result = new RemoteCommandPolicyApplicator().Apply(document, Command(type, payload), At, "00:00");

        Assert.Equal(expected, result.Result);
        Assert.Empty(document.ChildPolicies[0].DailyOverrides);
    }

    private static PolicyFileDocument Document() => new()
    {
        ChildPolicies =
        [
            new ChildPolicyEntry
            {
                UserSid = ChildSid,
                ScreenTime = new ScreenTimePolicy { DeviceDailyLimitMinutes = 60 },
                Policies = [new AppPolicy { App = "game.exe" }]
            }
        ]
    };
}
