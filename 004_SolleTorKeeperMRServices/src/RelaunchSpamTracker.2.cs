/*
 * Counts relaunch attempts per case-insensitive key over a sliding time window and flags
 * escalation once the count reaches the threshold; a non-positive threshold or window disables
 * tracking. Record trims expired timestamps, appends the new one and counts, all under one lock.
 */
#nullable enable

namespace SolleTor.Keeper.MR.Services;

public readonly record struct RelaunchSpamAssessment(int AttemptsInWindow, bool IsEscalated);

public sealed class RelaunchSpamTracker
{
    private readonly TimeSpan _window;
    private readonly int _threshold;
    private readonly object _sync = new();
    private readonly Dictionary<string, List<DateTimeOffset>> _attemptsByKey = new(StringComparer.OrdinalIgnoreCase);

    public RelaunchSpamTracker(TimeSpan window, int threshold)
    {
        _window = window;
        _threshold = threshold;
    }

    public bool IsEnabled => _threshold > 0 && _window > TimeSpan.Zero;

    public RelaunchSpamAssessment Record(string key, DateTimeOffset occurredAtUtc)
    {
        if (!IsEnabled)
        {
            return new RelaunchSpamAssessment(0, false);
        }

        lock (_sync)
        {
            if (!_attemptsByKey.TryGetValue(key, out var attempts))
            {
                attempts = new List<DateTimeOffset>();
                _attemptsByKey[key] = attempts;
            }

            // Clamping an earlier timestamp to the latest recorded one keeps each list
            // non-decreasing.
            if (attempts.Count > 0 && occurredAtUtc < attempts[^1])
            {
                occurredAtUtc = attempts[^1];
            }

            var cutoff = occurredAtUtc - _window;
            // Only timestamps strictly before the cutoff are dropped, so one exactly a window old
            // still counts.
            attempts.RemoveAll(timestamp => timestamp < cutoff);
            attempts.Add(occurredAtUtc);

            var attemptsInWindow = attempts.Count;
            // The count includes this attempt, so with threshold 3 the third attempt in the window
            // escalates.
            return new RelaunchSpamAssessment(attemptsInWindow, attemptsInWindow >= _threshold);
        }
    }
}
