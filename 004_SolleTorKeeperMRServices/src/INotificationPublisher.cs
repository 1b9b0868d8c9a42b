/*
 * Async contract for sending notices to a user, identified by SID and app name. The notice kinds
 * are a warning carrying the time remaining, a block, a block tied to an executable path, and a
 * blocked child execution with its reason. Every call takes a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.MR.Services;

public interface INotificationPublisher
{
    Task PublishWarningAsync(
        string userSid,
        string appName,
        string trackingKey,
        TimeSpan remaining,
        CancellationToken cancellationToken);

    Task PublishBlockedAsync(
        string userSid,
        string appName,
        string trackingKey,
        CancellationToken cancellationToken);

    Task PublishPathBlockedAsync(
        string userSid,
        string appName,
        string trackingKey,
        string executablePath,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other three methods, this one takes no tracking key; it takes a free-text reason
    /// instead.
    /// </summary>
    Task PublishChildExecutionBlockedAsync(
        string userSid,
        string appName,
        string executablePath,
        string reason,
        CancellationToken cancellationToken);
}
