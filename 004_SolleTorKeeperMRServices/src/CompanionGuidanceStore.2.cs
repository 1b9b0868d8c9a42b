/*
 * Keeps an in-memory list of guidance messages for each user SID. A message whose id is already
 * stored replaces the old entry. After each enqueue the subscription hub is signalled so that
 * user's readers can call GetActive. Messages stay stored until Remove deletes them by id, and one
 * lock guards all access.
 */
using System;
using System.Collections.Generic;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.MR.Services;

public sealed class CompanionGuidanceStore
{
    private readonly CompanionSubscriptionHub _subscriptionHub;
    private readonly object _gate = new();
    private readonly Dictionary<string, List<CompanionGuidanceMessage>> _messagesByUserSid
        = new(StringComparer.OrdinalIgnoreCase);

    public CompanionGuidanceStore(CompanionSubscriptionHub subscriptionHub)
    {
        _subscriptionHub = subscriptionHub;
    }

    public void Enqueue(CompanionGuidanceMessage message)
    {
        lock (_gate)
        {
            if (!_messagesByUserSid.TryGetValue(message.UserSid, out var queue))
            {
                queue = new List<CompanionGuidanceMessage>();
                _messagesByUserSid[message.UserSid] = queue;
            }

            // Replace by id, then keep a small FIFO tail per user.
            queue.RemoveAll(m => string.Equals(m.MessageId, message.MessageId, StringComparison.OrdinalIgnoreCase));
            queue.Add(message);
            // Holds at most 20 messages: a 21st drops index 0, the oldest. A re-sent id is removed
            // first and then appended, so it moves to the end.
            while (queue.Count > 20)
            {
                queue.RemoveAt(0);
            }
        }
        // Signalled after the lock is released, once the message is already stored.
        _subscriptionHub.Signal(message.UserSid);
    }

    public IReadOnlyList<CompanionGuidanceMessage> GetActive(string userSid)
    {
        lock (_gate)
        {
            if (!_messagesByUserSid.TryGetValue(userSid, out var queue) || queue.Count == 0)
            {
                return Array.Empty<CompanionGuidanceMessage>();
            }
            // Returns a copy so callers can iterate while other threads change the list.
            return queue.ToArray();
        }
    }

    public void Remove(string userSid, string messageId)
    {
        lock (_gate)
        {
            if (_messagesByUserSid.TryGetValue(userSid, out var queue))
            {
                queue.RemoveAll(m => string.Equals(m.MessageId, messageId, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
