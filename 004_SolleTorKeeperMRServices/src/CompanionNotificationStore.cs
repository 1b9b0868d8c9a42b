/*
 * Keeps a queue of companion notifications for each user SID (SIDs match case-insensitively).
 * Enqueue appends under a lock and then signals the shared subscription hub, and DequeueAll takes
 * and clears a user's whole queue in arrival order.
 */
using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.MR.Services;

public sealed class CompanionNotificationStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Queue<CompanionNotification>> _notificationsByUserSid = new(StringComparer.OrdinalIgnoreCase);
    private readonly CompanionSubscriptionHub _subscriptionHub;

    public CompanionNotificationStore(CompanionSubscriptionHub subscriptionHub)
    {
        _subscriptionHub = subscriptionHub;
    }

    public void Enqueue(CompanionNotification notification)
    {
        lock (_gate)
        {
            if (!_notificationsByUserSid.TryGetValue(notification.UserSid, out var queue))
            {
                queue = new Queue<CompanionNotification>();
                _notificationsByUserSid[notification.UserSid] = queue;
            }

            queue.Enqueue(notification);

            // Each user's backlog holds at most 50 entries; the 51st enqueue drops the oldest one.
            while (queue.Count > 50)
            {
                queue.Dequeue();
            }
        }

        _subscriptionHub.Signal(notification.UserSid);
    }

    public IReadOnlyList<CompanionNotification> DequeueAll(string userSid)
    {
        lock (_gate)
        {
            if (!_notificationsByUserSid.TryGetValue(userSid, out var queue) || queue.Count == 0)
            {
                return Array.Empty<CompanionNotification>();
            }

            // Copying and clearing under the same lock means a concurrent Enqueue lands in this
            // batch or the next one, never between them.
            var notifications = queue.ToArray();
            queue.Clear();
            return notifications;
        }
    }
}
