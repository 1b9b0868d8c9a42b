using Microsoft.Extensions.Logging;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Writes each notice to the service log. The child sees notices through the companion, which
/// fetches them over the pipe; this publisher keeps the service's own record of them.
/// </summary>
public sealed class LoggingNotificationPublisher : INotificationPublisher
{
    private readonly ILogger<LoggingNotificationPublisher> _logger;

    public LoggingNotificationPublisher(ILogger<LoggingNotificationPublisher> logger)
    {
        _logger = logger;
    }

    public Task PublishWarningAsync(string userSid, string appName, string trackingKey, TimeSpan remaining, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Warning for {UserSid}: {AppName} ({TrackingKey}) has {RemainingSeconds}s left.", userSid, appName, trackingKey, (int)remaining.TotalSeconds);
        return Task.CompletedTask;
    }

    public Task PublishBlockedAsync(string userSid, string appName, string trackingKey, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Blocked for {UserSid}: {AppName} ({TrackingKey}).", userSid, appName, trackingKey);
        return Task.CompletedTask;
    }

    public Task PublishPathBlockedAsync(string userSid, string appName, string trackingKey, string executablePath, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Path blocked for {UserSid}: {AppName} ({TrackingKey}) at {ExecutablePath}.", userSid, appName, trackingKey, executablePath);
        return Task.CompletedTask;
    }

    public Task PublishChildExecutionBlockedAsync(string userSid, string appName, string executablePath, string reason, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Execution blocked for {UserSid}: {AppName} at {ExecutablePath}: {Reason}.", userSid, appName, executablePath, reason);
        return Task.CompletedTask;
    }
}
