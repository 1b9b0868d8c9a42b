using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Thread-safe store of active guidance messages, keyed by the guarded user's SID.
/// Subscribers for a user are signalled whenever a message is added.
/// </summary>
public sealed class CompanionGuidanceStore
{
    private readonly object _gate = new();
    /// <summary>
    /// User SIDs are compared without regard to case, so keys differing only in case share one
    /// list.
    /// </summary>
    private readonly Dictionary<string, List<CompanionGuidanceMessage>> _messagesByUserSid = new(StringComparer.OrdinalIgnoreCase);
    private readonly CompanionSubscriptionHub _subscriptionHub;

    public CompanionGuidanceStore(CompanionSubscriptionHub subscriptionHub)
    {
        _subscriptionHub = subscriptionHub;
    }

    public void Enqueue(CompanionGuidanceMessage message)
    {
        lock (_gate)
        {
            if (!_messagesByUserSid.TryGetValue(message.UserSid, out var messages))
            {
                messages = [];
                _messagesByUserSid[message.UserSid] = messages;
            }

            // Re-enqueuing a message with the same id refreshes it in place rather than stacking a
            // duplicate.
            messages.RemoveAll(m => string.Equals(m.MessageId, message.MessageId, StringComparison.OrdinalIgnoreCase));
            // A refreshed message moves to the end, which makes it the newest and last to be
            // trimmed.
            messages.Add(message);

            // Keeps at most 20 per user by dropping the oldest first.
            while (messages.Count > 20)
            {
                messages.RemoveAt(0);
            }
        }

        // Signalled outside the lock so subscribers are woken without holding _gate.
        _subscriptionHub.Signal(message.UserSid);
    }

    public IReadOnlyList<CompanionGuidanceMessage> GetActive(string userSid)
    {
        lock (_gate)
        {
            // Returns a copy so callers never iterate the list while another thread changes it.
            return _messagesByUserSid.TryGetValue(userSid, out var messages) && messages.Count > 0
                ? messages.ToArray()
                : Array.Empty<CompanionGuidanceMessage>();
        }
    }

    public void Remove(string userSid, string messageId)
    {
        lock (_gate)
        {
            if (_messagesByUserSid.TryGetValue(userSid, out var messages))
            {
                // An emptied list stays in the dictionary; GetActive still returns an empty array
                // for it.
                messages.RemoveAll(m => string.Equals(m.MessageId, messageId, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
