/*
 * Keeps per-user queues of process-close commands in memory until each expires, and lets callers
 * read the live ones. Enqueue stores a command under the lock, then signals the subscription hub
 * for that user. GetActive drops expired entries and removes users left empty.
 */
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.MR.Services;

public sealed class CompanionProcessCloseStore
{
    private readonly CompanionSubscriptionHub _subscriptionHub;
    private readonly ISolleTorClock _clock;
    private readonly object _gate = new();
    /// <summary>
    /// User SIDs compare case-insensitively, so differently cased SIDs share one list.
    /// </summary>
    private readonly Dictionary<string, List<Pending>> _commandsByUserSid =
        new(StringComparer.OrdinalIgnoreCase);

    public CompanionProcessCloseStore(
        CompanionSubscriptionHub subscriptionHub,
        ISolleTorClock clock)
    {
        _subscriptionHub = subscriptionHub;
        _clock = clock;
    }

    public void Enqueue(string userSid, CompanionProcessCloseCommand command)
    {
        // Grace is floored at 5 seconds, then 60 is added: a grace of 2 expires at now+65s, a
        // grace of 30 at now+90s.
        var expiresAt = _clock.UtcNow.AddSeconds(Math.Max(command.GraceSeconds, 5) + 60);
        lock (_gate)
        {
            if (!_commandsByUserSid.TryGetValue(userSid, out var list))
            {
                list = new List<Pending>();
                _commandsByUserSid[userSid] = list;
            }

            list.Add(new Pending(command, expiresAt));
            Prune(list);
        }

        // Signals after the command is stored, outside the lock.
        _subscriptionHub.Signal(userSid);
    }

    public IReadOnlyList<CompanionProcessCloseCommand> GetActive(string userSid)
    {
        lock (_gate)
        {
            if (!_commandsByUserSid.TryGetValue(userSid, out var list) || list.Count == 0)
            {
                return Array.Empty<CompanionProcessCloseCommand>();
            }

            Prune(list);
            if (list.Count == 0)
            {
                _commandsByUserSid.Remove(userSid);
                return Array.Empty<CompanionProcessCloseCommand>();
            }

            // Returns a copy, so later pruning or additions don't affect the caller's list.
            return list.Select(p => p.Command).ToList();
        }
    }

    private void Prune(List<Pending> list)
    {
        var now = _clock.UtcNow;
        // An entry is already expired when now equals its ExpiresAt.
        list.RemoveAll(p => p.ExpiresAt <= now);
    }

    private readonly record struct Pending(
        CompanionProcessCloseCommand Command,
        DateTimeOffset ExpiresAt);
}
