/*
 * Counts relaunch attempts per key, ignoring case, inside a sliding time window and flags
 * escalation once the count reaches the threshold. Record locks the shared dictionary, prunes
 * stale timestamps, appends the new one and reports the count.
 */
using System;
using System.Collections.Generic;

namespace SolleTor.Keeper.MR.Services;

public readonly record struct RelaunchSpamAssessment(
    int AttemptsInWindow,
    bool IsEscalated);

public sealed class RelaunchSpamTracker
{
    private readonly TimeSpan _window;
    private readonly int _threshold;
    private readonly object _sync = new();
    private readonly Dictionary<string, List<DateTimeOffset>> _attemptsByKey =
        new(StringComparer.OrdinalIgnoreCase);

    public RelaunchSpamTracker(TimeSpan window, int threshold)
    {
        _window = window;
        _threshold = threshold;
    }

    /// <summary>
    /// A zero or negative threshold or window turns tracking off, so Record stores nothing and
    /// returns zero attempts.
    /// </summary>
    public bool IsEnabled =>
        _threshold > 0 &&
        _window > TimeSpan.Zero;

    public RelaunchSpamAssessment Record(
        string key,
        DateTimeOffset occurredAtUtc)
    {
        if (!IsEnabled)
        {
            return new RelaunchSpamAssessment(
                AttemptsInWindow: 0,
                IsEscalated: false);
        }

        lock (_sync)
        {
            if (!_attemptsByKey.TryGetValue(key, out var attempts))
            {
                attempts = [];
                _attemptsByKey[key] = attempts;
            }

            // An out-of-order timestamp is clamped to the newest stored one, keeping each list
            // ascending.
            if (attempts.Count > 0 && occurredAtUtc < attempts[^1])
            {
                occurredAtUtc = attempts[^1];
            }

            var cutoff = occurredAtUtc - _window;

            // Entries exactly at the cutoff survive: with a 60s window, an attempt at 12:01:00
            // keeps one from 12:00:00.
            attempts.RemoveAll(timestamp => timestamp < cutoff);
            attempts.Add(occurredAtUtc);

            var attemptsInWindow = attempts.Count;

            // With threshold 3, the third attempt inside the window is escalated.
            return new RelaunchSpamAssessment(
                AttemptsInWindow: attemptsInWindow,
                IsEscalated: attemptsInWindow >= _threshold);
        }
    }
}
