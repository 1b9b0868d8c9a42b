/*
 * Declares four asynchronous, cancellable publish calls, each addressed to a user SID and an app
 * name.
 */
namespace SolleTor.Keeper.MR.Services;

public interface INotificationPublisher
{
    Task PublishWarningAsync(string userSid, string appName, string trackingKey, TimeSpan remaining, CancellationToken cancellationToken);
    Task PublishBlockedAsync(string userSid, string appName, string trackingKey, CancellationToken cancellationToken);
    Task PublishPathBlockedAsync(string userSid, string appName, string trackingKey, string executablePath, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the other three calls, this one takes no tracking key and carries an explicit reason
    /// string.
    /// </summary>
    Task PublishChildExecutionBlockedAsync(string userSid, string appName, string executablePath, string reason, CancellationToken cancellationToken);
}
