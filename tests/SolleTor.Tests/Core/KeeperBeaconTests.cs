using System.Net;
using SolleTor.Keeper.Core.Beacon;

namespace SolleTor.Tests.Core;

public sealed class KeeperBeaconTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "solletor-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public async Task SendGetsTheEventPathUnderTheConfiguredOrigin()
    {
        var answer = HttpStatusCode.OK;
        var server = new RecordingHandler(_ => new HttpResponseMessage(answer) { Content = new StringContent(" on\n") });
        var beacon = new KeeperBeacon(KeeperBeacon.OriginFor("http://127.0.0.1:5080/api"), "App", "1.2.3+abc", "ua/1", server);

        Assert.True(await beacon.Send("a-l", "a-hu-kid~w~nr"));
        answer = HttpStatusCode.InternalServerError;
        Assert.False(await beacon.Send("a-o"));

        var uri = server.Requests[0].RequestUri!;
        Assert.Matches(@"^http://127\.0\.0\.1:5080/beacon/app/1\.2\.3/\d+/a-l/a-hu-kid~w~nr$", uri.AbsoluteUri);
        Assert.Equal("ua/1", server.Requests[0].Headers.UserAgent.ToString());
        // The failed send keeps the last answer.
        Assert.Equal("on", beacon.Run);
        Assert.Equal("https://www.example.test/", KeeperBeacon.WwwOrigin("https://api.example.test/x")!.AbsoluteUri);
        Assert.False(await new KeeperBeacon(KeeperBeacon.OriginFor("not a url"), "app", null, "ua").Send("a-l"));
    }

    [Fact]
    public void StartCountsStartsSinceBootAndSeesAnUncleanStop()
    {
        var server = new RecordingHandler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var beacon = new KeeperBeacon(new Uri("http://127.0.0.1:5080/"), "mr", "1", "ua", server);
        var now = new DateTimeOffset(2024, 3, 5, 12, 0, 0, TimeSpan.Zero);
        var uptime = TimeSpan.FromHours(1);
        KeeperBeaconRunner Runner() => new(beacon, new KeeperBeaconState(Path.Combine(_root, "state.json")), () => null,
            clock: () => now, monotonicClock: () => uptime);

        var first = Runner().Start();
        now += TimeSpan.FromMinutes(5);
        uptime += TimeSpan.FromMinutes(5);
        var second = Runner();
        var crashed = second.Start();
        second.Stop();
        var restarted = Runner().Start();
        now += TimeSpan.FromMinutes(5);
        uptime = TimeSpan.FromMinutes(1);
        var afterReboot = Runner().Start();

        Assert.Equal((false, 1), (first.UncleanPrevious, first.StartsSinceBoot));
        Assert.Equal((true, 2), (crashed.UncleanPrevious, crashed.StartsSinceBoot));
        Assert.Equal((false, 3), (restarted.UncleanPrevious, restarted.StartsSinceBoot));
        Assert.Equal((true, 1), (afterReboot.UncleanPrevious, afterReboot.StartsSinceBoot));
        Assert.Null(afterReboot.Fault);
        Assert.EndsWith("/k-st-u1-b2", server.Requests[1].RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task HeartbeatSendsHeartbeatAndStatusOncePerInterval()
    {
        using var stop = new CancellationTokenSource();
        var server = new RecordingHandler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var beacon = new KeeperBeacon(new Uri("http://127.0.0.1:5080/"), "mr", "1", "ua", server);
        var checks = 0;
        var runner = new KeeperBeaconRunner(beacon, new KeeperBeaconState(Path.Combine(_root, "state.json")),
            () => KeeperProcessBeacons.Heartbeat(true, KeeperProcessBeacons.Flag("EM", true), KeeperProcessBeacons.Flag("se", false)),
            clock: () => { if (++checks == 3) stop.Cancel(); return DateTimeOffset.UnixEpoch; }, status: () => "k-wgs-x0");

        await runner.RunHeartbeatsAsync(TimeSpan.Zero, TimeSpan.FromHours(1), stop.Token);

        var sent = Assert.Single(server.Requests);
        Assert.EndsWith("/k-hb-e1-em1-se0/k-wgs-x0", sent.RequestUri!.AbsolutePath);
    }
}
