/*
 * Runs as a hosted background service that sends fleet beacons only when web-guard beacons are
 * registered. It writes the beacon origin to a file and builds a runner whose state lives in a
 * JSON file under the monitoring data root. It then logs the start outcome to diagnostics and
 * hands control to the runner's heartbeat loop. Each heartbeat reports whether a device is
 * enrolled and whether the two named keeper processes are running. StopAsync stops the runner,
 * which exists only if ExecuteAsync got past its null check.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using SolleTor.Keeper.Core.Beacon;
using SolleTor.Keeper.Core.Http;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

public sealed class KeeperBeaconHostedService : BackgroundService
{
    /// <summary>
    /// Placed in the "state" folder under the monitoring data root by ExecuteAsync.
    /// </summary>
    public const string StateFileName = "keeper-beacon-mr.json";

    private readonly MonitoringOptions _monitoring;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly EnrolledDeviceIdSource _enrolled;
    private readonly WebGuardBeacons? _webGuardBeacons;
    private readonly WebGuardDailyStatus? _webGuardStatus;
    /// <summary>
    /// Assigned only in ExecuteAsync and read by StopAsync, so it stays null when there are no
    /// beacons.
    /// </summary>
    private KeeperBeaconRunner? _runner;

    public KeeperBeaconHostedService(
        IOptions<MonitoringOptions> monitoring,
        MonitorDiagnostics diagnostics,
        EnrolledDeviceIdSource enrolled,
        WebGuardBeacons? webGuardBeacons = null,
        WebGuardDailyStatus? webGuardStatus = null)
    {
        _monitoring = monitoring.Value;
        _diagnostics = diagnostics;
        _enrolled = enrolled;
        _webGuardBeacons = webGuardBeacons;
        _webGuardStatus = webGuardStatus;
    }

    /// <summary>Only the operating service is a fleet beacon: interactive console, run-once and timed starts (RunFor) send no beacons.</summary>
    public static bool SendsBeacons(HostExecutionOptions execution)
        => !execution.RunInConsole && !execution.RunOnce && execution.RunFor is null;

    /// <summary>
    /// The assembly version is read twice: once as the beacon's version and once inside the
    /// user-agent string.
    /// </summary>
    public static KeeperBeacon CreateBeacon(RemoteSyncOptions remoteSync)
        => new(KeeperBeacon.OriginFor(remoteSync.BaseUrl), "mr",
            SolleTorUserAgent.VersionOf(typeof(KeeperBeaconHostedService).Assembly),
            SolleTorUserAgent.Build("solletor-keeper-win-mr", SolleTorUserAgent.VersionOf(typeof(KeeperBeaconHostedService).Assembly), "SolleTor.Keeper.MR"));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without web-guard beacons there is nothing to send.
        if (_webGuardBeacons is null)
        {
            return;
        }

        var beacon = _webGuardBeacons.Beacon;
        BeaconOriginFileWriter.Write(BeaconOriginFile.DefaultPath, beacon.Origin);
        var state = new KeeperBeaconState(Path.Combine(MonitoringPathResolver.ResolveDataRootPath(_monitoring), "state", StateFileName));
        // With no daily status service the runner gets a null status callback rather than a
        // delegate.
        Func<string>? status = _webGuardStatus is null ? null : new Func<string>(_webGuardStatus.Code);
        _runner = new KeeperBeaconRunner(beacon, state, Heartbeat, isStartRecorded: null, clock: null, monotonicClock: null, status: status);

        // The start result feeds the diagnostics record, and its ShouldSend value is logged as
        // beacon_sent.
        var started = _runner.Start();
        await _diagnostics.WriteAsync("keeper_start_recorded", new KeeperStartRecorded
        {
            UncleanPrevious = started.UncleanPrevious,
            StartsSinceBoot = started.StartsSinceBoot,
            BeaconSent = started.ShouldSend,
            Fault = started.Fault,
        }, stoppingToken);

        await _runner.RunHeartbeatsAsync(TimeSpan.FromMinutes(1), TimeSpan.FromHours(1), stoppingToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        // The null-conditional call covers an early return from ExecuteAsync, or a stop that comes
        // before the runner is built.
        _runner?.Stop();
        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// A device counts as enrolled when Current() returns non-null, and the flags "em" and "se"
    /// carry the process checks.
    /// </summary>
    private string Heartbeat()
        => KeeperProcessBeacons.Heartbeat(_enrolled.Current() is not null,
            KeeperProcessBeacons.Flag("em", IsRunning("SolleTor.Keeper.EM")),
            KeeperProcessBeacons.Flag("se", IsRunning("SolleTor.Keeper.EM.Sensor")));

    private static bool IsRunning(string processName)
    {
        // Each Process handle is disposed right away because only the array's length is used. Any
        // one match counts as running.
        var processes = Process.GetProcessesByName(processName);
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    /// <summary>
    /// Serialized into the diagnostics entry with the snake_case names given below.
    /// </summary>
    private sealed record KeeperStartRecorded
    {
        [JsonPropertyName("unclean_previous")]
        public bool UncleanPrevious { get; init; }

        [JsonPropertyName("starts_since_boot")]
        public int StartsSinceBoot { get; init; }

        [JsonPropertyName("beacon_sent")]
        public bool BeaconSent { get; init; }

        [JsonPropertyName("fault")]
        public string? Fault { get; init; }
    }
}
