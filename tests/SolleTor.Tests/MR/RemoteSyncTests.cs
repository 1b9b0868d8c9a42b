using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RemoteApiStub;
using SolleTor.Keeper.MR.Options;
using SolleTor.Keeper.MR.Services;
using SolleTor.Tests.Windows;

namespace SolleTor.Tests.MR;

public sealed class RemoteSyncTests(RemoteApiStubFixture stub) : IClassFixture<RemoteApiStubFixture>
{
    private const string ChildSid = "S-1-5-21-1-2-3-1001";
    private const string ScreenLimit = """{"screen_time":{"device_daily_limit_minutes":60}}""";

    [Fact]
    public async Task APolicyTheParentSetsLandsInThePolicyFileAndTheEngineLoadsIt()
    {
        var device = Enroll(stub.State, ScreenLimit);
        using var host = Services(stub.BaseUrl, device);

        await RunUntilAsync(host, "remote_sync_policy_applied");

        var document = await host.Services.GetRequiredService<JsonFilePolicyStore>().LoadDocumentAsync(CancellationToken.None);
        Assert.Equal((1L, 60), (document.PolicyRevision, document.ChildPolicies.Single(policy => policy.UserSid == ChildSid).ScreenTime.DeviceDailyLimitMinutes));
        Assert.Equal(1, Events(host, "policy_load").Last().GetProperty("policyRevision").GetInt64());
    }

    [Fact]
    public async Task QueuedEventsUsageObservationsAndAccountsAreSentAndTheEventsLeaveTheOutbox()
    {
        var device = Enroll(stub.State);
        using var host = Services(stub.BaseUrl, device);
        var outbox = host.Services.GetRequiredService<KeeperEventOutbox>();
        var eventId = await outbox.RecordAsync("keeper_test", ChildSid, new Dictionary<string, object?>(), null, DateTimeOffset.UtcNow, CancellationToken.None);
        host.Services.GetRequiredService<UnknownAppCandidateStore>().Record(ChildSid, "game.exe", @"C:\Games\game.exe", null, null, false, null, DateTimeOffset.UtcNow);

        await RunUntilAsync(host, "keeper_events_uploaded");

        Assert.Equal(0, outbox.Count);
        Assert.Equal(eventId, device.Uploads["events"].Single().GetProperty("events")[0].GetProperty("event_id").GetString());
        Assert.Equal(ChildSid, device.Uploads["usage"].Single().GetProperty("childPlatformId").GetString());
        Assert.Equal("game.exe", device.Uploads["observations"].Single().GetProperty("observations")[0].GetProperty("raw_process_name").GetString());
        Assert.Equal(ChildSid, device.Uploads["local-accounts"].Single().GetProperty("accounts")[0].GetProperty("sid").GetString());
    }

    [Fact]
    public async Task ACommandFromTheServiceIsRunAndItsResultReported()
    {
        var device = Enroll(stub.State, ScreenLimit);
        var commandId = stub.State.QueueCommand(device, "grant_extra_time",
            JsonDocument.Parse($$"""{"subject_platform_id":"{{ChildSid}}","tracking_key":"screen:device","minutes":15}""").RootElement);
        using var host = Services(stub.BaseUrl, device);

        await RunUntilAsync(host, "remote_command_processed");

        var document = await host.Services.GetRequiredService<JsonFilePolicyStore>().LoadDocumentAsync(CancellationToken.None);
        var granted = Assert.Single(document.ChildPolicies.Single(policy => policy.UserSid == ChildSid).DailyOverrides);
        Assert.Equal((15, commandId.ToString("D")), (granted.ValueMinutes, granted.TransactionId));
        Assert.Equal("applied", device.Commands.Single().Result!.Value.GetProperty("result").GetString());
    }

    [Fact]
    public async Task AServerErrorEngagesTheBackoffAndTheNextTrySucceeds()
    {
        await using var app = RemoteApi.Build(["--urls", "http://127.0.0.1:0"]);
        var failures = 1;
        app.Use(async (context, next) =>
        {
            if (Interlocked.Decrement(ref failures) >= 0)
            {
                context.Response.StatusCode = 500;
                return;
            }
            await next(context);
        });
        await app.StartAsync();
        var delays = new List<TimeSpan>();
        var backoff = new RefreshBackoffEnvironment(() => DateTimeOffset.UtcNow, () => 1.0, (delay, _) =>
        {
            delays.Add(delay);
            return Task.CompletedTask;
        });
        using var host = Services(app.Urls.Single(), Enroll(app.Services.GetRequiredService<RemoteApiState>(), ScreenLimit), backoff);
        // A time request awaits the parent's answer, which keeps sync out of idle mode.
        host.Services.GetRequiredService<RequestAnswerWindow>().Open(DateTimeOffset.UtcNow);

        await RunUntilAsync(host, "remote_sync_backoff", 2);

        Assert.Equal([TimeSpan.FromSeconds(5)], delays);
        Assert.Single(Events(host, "remote_sync_policy_applied"));
        var records = Events(host, "remote_sync_backoff");
        Assert.Equal(("engaged", 500), (records[0].GetProperty("status").GetString(), records[0].GetProperty("status_code").GetInt32()));
        Assert.Equal("cleared", records[1].GetProperty("status").GetString());
    }

    private static RemoteApiState.Device Enroll(RemoteApiState state, string? childPolicy = null)
    {
        var device = MrService.Enroll(state, ChildSid);
        if (childPolicy is not null)
        {
            state.SetChildPolicy(device.Parent, device.Bindings[ChildSid], JsonDocument.Parse(childPolicy).RootElement);
        }
        return device;
    }

    /// <summary>
    /// The service's host with only its sync worker, against the stand-in at <paramref name="baseUrl"/>
    /// with the device's id and token as configured fallback (no credential store off Windows); sync
    /// is switched on in the registry alone, and only the local account probe is a double of the
    /// Windows one.
    /// </summary>
    private static IHost Services(string baseUrl, RemoteApiState.Device device, RefreshBackoffEnvironment? backoff = null)
    {
        var builder = MrService.CreateBuilder(typeof(RemoteSyncWorker), MrService.RemoteSync(baseUrl, device));
        builder.Services.PostConfigure<RemoteSyncOptions>(options => options.Enabled = true)
            .AddSingleton<ILocalAccountProbe, OneChildAccountProbe>();
        if (backoff is not null)
        {
            builder.Services.AddSingleton(backoff);
        }
        return builder.Build();
    }

    private static async Task RunUntilAsync(IHost host, string eventName, int count = 1)
    {
        await host.StartAsync();
        for (var waited = 0; Events(host, eventName).Count < count; waited += 50)
        {
            Assert.True(waited < 20_000, $"No {eventName} in the diagnostics.");
            await Task.Delay(50);
        }
        await host.StopAsync();
    }

    private static List<JsonElement> Events(IHost host, string eventName)
    {
        var path = host.Services.GetRequiredService<MonitorDiagnostics>().FilePath;
        if (!File.Exists(path))
        {
            return [];
        }
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.EndsWith('}') && line.Contains($"\"event\":\"{eventName}\""))
            .Select(line => JsonDocument.Parse(line).RootElement.GetProperty("payload"))
            .ToList();
    }

    /// <summary>Stands in for the Windows account probe: one ordinary local account, the child's.</summary>
    private sealed class OneChildAccountProbe : ILocalAccountProbe
    {
        public LocalAccountProbeSnapshot Capture() => new()
        {
            Accounts = [new LocalAccountProbeRow { Sid = ChildSid, SamName = "ann", Rid = 1001 }],
            ProfileSids = [ChildSid]
        };
    }
}
