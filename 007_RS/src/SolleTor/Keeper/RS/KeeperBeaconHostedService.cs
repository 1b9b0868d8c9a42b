/*
 * When the process runs as a Windows service, builds a beacon tagged "rs" for the origin of the
 * configured API base URL. Its state is kept in a JSON file under the common application data
 * SolleTor\state folder, and heartbeats run until the host stops. Each heartbeat reports whether a
 * device credential is stored and whether the SolleTor.Keeper.MR service is running. StopAsync
 * stops the runner before the base class cancels ExecuteAsync.
 */
using System.ServiceProcess;
using SolleTor.Keeper.Core.Beacon;
using SolleTor.Keeper.Core.Http;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.Windows;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace SolleTor.Keeper.RS;

public sealed class KeeperBeaconHostedService : BackgroundService
{
    public const string StateFileName = "keeper-beacon-rs.json";

    private KeeperBeaconRunner? _runner;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Outside a Windows service this method completes at once, and no beacon or state file is
        // created.
        if (!WindowsServiceHelpers.IsWindowsService())
        {
            return;
        }

        var baseUrl = KeeperRemoteClient.LoadSettings().ApiBaseUrl;
        var assembly = typeof(KeeperBeaconHostedService).Assembly;
        var beacon = new KeeperBeacon(KeeperBeacon.OriginFor(baseUrl), "rs", SolleTorUserAgent.VersionOf(assembly), SolleTorUserAgent.Build("solletor-keeper-windows", SolleTorUserAgent.VersionOf(assembly), "SolleTor.Keeper.RS"), null);
        var state = new KeeperBeaconState(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolleTor", "state", StateFileName));
        _runner = new KeeperBeaconRunner(beacon, state, Heartbeat, null, null, null, null);
        _runner.Start();

        await _runner.RunHeartbeatsAsync(TimeSpan.FromMinutes(1), TimeSpan.FromHours(1), stoppingToken);
    }

    public override Task StopAsync(CancellationToken cancellationToken)
    {
        _runner?.Stop();
        return base.StopAsync(cancellationToken);
    }

    private static string? Heartbeat() =>
        KeeperProcessBeacons.Heartbeat(new DeviceCredentialStore().Load() is not null, KeeperProcessBeacons.Flag("mr", IsServiceRunning("SolleTor.Keeper.MR")));

    /// <summary>
    /// A service that does not exist makes Status throw InvalidOperationException, which is
    /// reported as not running.
    /// </summary>
    private static bool IsServiceRunning(string name)
    {
        try
        {
            using var controller = new ServiceController(name);
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
