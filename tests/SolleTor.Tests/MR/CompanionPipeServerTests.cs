using System.IO.Pipes;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Services;
using SolleTor.Monitor.Contracts;
using SolleTor.Monitor.NamedPipes;
using SolleTor.Tests.NMH;
using SolleTor.Tests.Windows;

namespace SolleTor.Tests.MR;

public sealed class CompanionPipeServerTests(RemoteApiStubFixture remote) : IClassFixture<RemoteApiStubFixture>
{
    // Off Windows the server takes the caller's user name from the socket as its id.
    private static readonly string Caller = Environment.UserName;

    [Fact]
    public async Task The_em_app_polls_its_status_and_its_subscription_gets_a_pushed_notification()
    {
        await using var mr = await MrService.StartAsync();
        await mr.Get<JsonFilePolicyStore>().ReplaceAsync(new PolicyFileDocument
        {
            ChildPolicies = [new ChildPolicyEntry { UserSid = Caller, Policies = [new AppPolicy { App = "minecraft", DisplayName = "Minecraft", DailyLimitMinutes = 60 }] }]
        }, CancellationToken.None);
        var em = new NamedPipeCompanionClient();

        var status = await em.SendAsync(new CompanionPipeRequest { Command = "poll" }, CancellationToken.None);
        var app = Assert.Single(status!.WatchedApps);
        Assert.Equal(("Minecraft", 3600, "idle"), (app.DisplayName, app.DailyLimitSeconds, app.State));

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using (var updates = em.SubscribeAsync(timeout.Token).GetAsyncEnumerator())
        {
            Assert.True(await updates.MoveNextAsync());
            Assert.Empty(updates.Current.Notifications);
            mr.Get<CompanionNotificationStore>().Enqueue(new CompanionNotification { UserSid = Caller, Kind = "warning", AppName = "Minecraft", RemainingSeconds = 300 });
            Assert.True(await updates.MoveNextAsync());
            Assert.Equal(("warning", 300), (Assert.Single(updates.Current.Notifications).Kind, updates.Current.Notifications[0].RemainingSeconds));
        }

        // The server sees the subscriber leave and ends its subscription.
        var log = mr.Get<MonitorDiagnostics>().FilePath;
        for (var wait = 0; wait < 50 && !File.ReadAllText(log).Contains("companion_pipe_subscription_ended"); wait++)
        {
            await Task.Delay(100);
        }

        Assert.Contains("companion_pipe_subscription_ended", File.ReadAllText(log));
    }

    [Fact]
    public async Task A_childs_time_request_goes_to_the_parent_and_opens_the_answer_window()
    {
        var device = MrService.Enroll(remote.State, Caller);
        await using var mr = await MrService.StartAsync(MrService.RemoteSync(remote.BaseUrl, device));

        var reply = await new NamedPipeCompanionClient().SendAsync(new CompanionPipeRequest { Command = "request_screen_time", RequestedMinutes = 20 }, CancellationToken.None);

        var result = reply!.ControlResult!;
        Assert.Equal(("sent", "Asked your parent for 20 more minute(s). You will be told the answer."), (result.Outcome, result.Message));
        Assert.StartsWith("tr_", result.RequestId);
        var sent = Assert.Single(device.Uploads["time-requests"]);
        Assert.Equal((Caller, "screen:device", 20), (sent.GetProperty("child_platform_id").GetString(), sent.GetProperty("tracking_key").GetString(), sent.GetProperty("requested_minutes").GetInt32()));
        Assert.True(mr.Get<RequestAnswerWindow>().IsOpen(DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task A_monitored_child_cannot_approve_an_app_for_itself()
    {
        await using var mr = await MrService.StartAsync();
        await mr.Get<JsonFilePolicyStore>().ReplaceAsync(new PolicyFileDocument
        {
            ChildPolicies = [new ChildPolicyEntry { UserSid = Caller, Policies = [new AppPolicy { App = "minecraft", BlockedNow = true }] }]
        }, CancellationToken.None);

        var reply = await new NamedPipeCompanionClient().SendAsync(new CompanionPipeRequest { Command = "approve_app", AppName = "minecraft" }, CancellationToken.None);

        Assert.False(reply!.ControlResult!.Succeeded);
        Assert.Empty(mr.Get<ApprovedAppStore>().GetApprovalsForUser(Caller));
    }

    [Fact]
    public async Task The_browser_bridge_hello_and_verdict_result_reach_the_liveness_store_and_the_log()
    {
        await using var mr = await MrService.StartAsync();

        await NativeMessagingHostTests.RunHostAsync(
            NativeMessagingHostTests.Frame("""{"type":"hello","browser":"chrome","extension_version":"2.1"}"""),
            NativeMessagingHostTests.Frame("""{"type":"web_verdict_result","decision_id":"d-7","host":"games.example","action":"block","outcome":"shown","browser":"chrome"}"""));

        var armed = Assert.Single(mr.Get<WebGuardLivenessStore>().GetArmedPairs());
        Assert.Equal((Caller, "chrome", "2.1"), (armed.UserSid, armed.Browser, armed.ExtensionVersion));
        Assert.Contains("\"decisionId\":\"d-7\"", await File.ReadAllTextAsync(mr.Get<MonitorDiagnostics>().FilePath));
    }

    [Fact]
    public async Task An_unknown_command_gets_the_endpoints_error_and_a_line_that_is_no_request_an_invalid_request_error()
    {
        await using var mr = await MrService.StartAsync();

        var reply = await new NamedPipeCompanionClient().SendAsync(new CompanionPipeRequest { Command = "frobnicate" }, CancellationToken.None);
        Assert.Equal("Unsupported command.", reply!.Error);

        await using var pipe = new NamedPipeClientStream(".", CompanionPipeContracts.WebGuardPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(2000);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync("{not json");
        Assert.Contains("Invalid request.", await new StreamReader(pipe).ReadLineAsync());
    }
}
