using SolleTor.Keeper.Windows;

namespace SolleTor.Keeper.RS;

/// <summary>
/// The RS service's work: the child process guard (its settings read from the companion
/// configuration at each use) and the Family Safety service monitor run from the host's start to
/// its stop. Both watch through WMI, which only Windows has, so elsewhere neither starts.
/// </summary>
public sealed class Worker(ILoggerFactory loggerFactory) : IHostedService, IDisposable
{
    private readonly ChildProcessExecutionGuard _guard = new(
        loggerFactory.CreateLogger<ChildProcessExecutionGuard>(),
        CompanionConfiguration.GetWatchedAccounts,
        CompanionConfiguration.GetWatchedAccountSids,
        CompanionConfiguration.GetProtectedAccounts,
        CompanionConfiguration.IsChildHighRiskExecutableBlockEnabled,
        CompanionConfiguration.IsChildBrowserLimitEnabled,
        CompanionConfiguration.GetChildAllowedBrowserIds,
        CompanionConfiguration.IsChildUnknownPathExecutableBlockEnabled,
        CompanionConfiguration.GetCustomAllowedExecutablePaths,
        CompanionConfiguration.GetCustomBlockedExecutablePaths);

    private readonly FamilySafetyServiceMonitor _monitor = new(loggerFactory.CreateLogger<FamilySafetyServiceMonitor>());

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            _guard.Start();
            _monitor.Start();
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _guard.Stop();
        _monitor.Stop();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _guard.Dispose();
        _monitor.Dispose();
    }
}
