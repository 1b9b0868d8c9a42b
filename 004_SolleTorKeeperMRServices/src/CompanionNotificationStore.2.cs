/*
 * Buffers notifications in memory for each user SID, with at most 50 per user. It signals the
 * subscription hub after each enqueue. DequeueAll hands over everything pending and empties that
 * user's queue, and one lock guards all access.
 */
using System;
using System.Collections.Generic;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.MR.Services;

public sealed class CompanionNotificationStore
{
    private readonly CompanionSubscriptionHub _subscriptionHub;
    private readonly object _gate = new();
    private readonly Dictionary<string, Queue<CompanionNotification>> _notificationsByUserSid
        = new(StringComparer.OrdinalIgnoreCase);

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

            // With 50 queued, a 51st enqueue drops the oldest, so only the newest 50 remain.
            while (queue.Count > 50)
            {
                queue.Dequeue();
            }
        }
        // Signalled after the lock is released, once the notification is already queued.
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

            // Copying and then clearing in one locked step means each notification is returned to
            // exactly one caller.
            var notifications = queue.ToArray();
            queue.Clear();
            return notifications;
        }
    }
}
