using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Ends a --run-for / --run-for-seconds run: once the given time has passed it asks the host to
/// stop, as an operator pressing Ctrl+C would.
/// </summary>
public sealed class BoundedRunHostedService : BackgroundService
{
    private readonly HostExecutionOptions _executionOptions;
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly ILogger<BoundedRunHostedService> _logger;

    public BoundedRunHostedService(
        HostExecutionOptions executionOptions,
        IHostApplicationLifetime applicationLifetime,
        ILogger<BoundedRunHostedService> logger)
    {
        _executionOptions = executionOptions;
        _applicationLifetime = applicationLifetime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_executionOptions.RunFor is not { } runFor)
        {
            return;
        }

        try
        {
            await Task.Delay(runFor, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        _logger.LogInformation("Run time of {Seconds}s reached; stopping the host.", runFor.TotalSeconds);
        _applicationLifetime.StopApplication();
    }
}
