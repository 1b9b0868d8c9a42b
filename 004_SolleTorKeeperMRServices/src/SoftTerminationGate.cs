using SolleTor.Monitor.Abstractions;
namespace SolleTor.Keeper.MR.Services;

/// <summary>Delays hard close for configured graceful reason codes so same-session logon/activity can clear it.</summary>
public sealed class SoftTerminationGate {
    private readonly TimeSpan _delay;
    private readonly TimeSpan _staleThreshold;
    private readonly HashSet<string> _reasonCodes;
    private readonly object _sync = new();
    private readonly Dictionary<string, State> _byKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Creates a gate with a grace delay and a stale-key threshold.</summary>
    public SoftTerminationGate(
        TimeSpan delay,
        TimeSpan staleThreshold,
        IEnumerable<string> reasonCodes) {
        _delay = delay;
        _staleThreshold = staleThreshold;
        _reasonCodes = new HashSet<string>(
            reasonCodes ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True when a positive grace delay is configured.</summary>
    public bool IsEnabled => _delay > TimeSpan.Zero;

    /// <summary>
    /// Schedules a grace window for the first matching signal of a key.
    /// Repeated signals report the remaining wait, or grace elapsed once the deadline has passed.
    /// </summary>
    public SoftTerminationEvaluation Evaluate(string key, string reasonCode, DateTimeOffset occurredAtUtc) {
        // A zero or negative delay, a blank reason, or a reason outside the configured set skips
        // the grace window entirely, so no key state is recorded.
        if (_delay <= TimeSpan.Zero
            || string.IsNullOrWhiteSpace(reasonCode)
            || !_reasonCodes.Contains(reasonCode)) {
            return new SoftTerminationEvaluation(SoftTerminationDecision.TerminateImmediately, TimeSpan.Zero, default);
        }

        lock (_sync) {
            // A key idle longer than the stale threshold starts a fresh window, e.g. delay 30s,
            // threshold 5m: a signal 6m after the last one is scheduled again instead of reporting
            // grace elapsed.
            if (!_byKey.TryGetValue(key, out var state)
                || occurredAtUtc - state.LastSeenUtc > _staleThreshold) {
                var deadline = occurredAtUtc + _delay;
                _byKey[key] = new State {
                    DeadlineUtc = deadline, LastSeenUtc = occurredAtUtc, Elapsed = false
                };
                return new SoftTerminationEvaluation(
                    SoftTerminationDecision.Scheduled,
                    _delay,
                    deadline);
            }

            // An out-of-order earlier timestamp is clamped to the last seen time, so LastSeenUtc
            // never moves backward and the remaining wait never grows.
            var observedAt = occurredAtUtc < state.LastSeenUtc
                ? state.LastSeenUtc
                : occurredAtUtc;
            state.LastSeenUtc = observedAt;
            // Once elapsed, the key stays elapsed until it goes stale, even if a later signal
            // carries an earlier time.
            if (state.Elapsed || observedAt >= state.DeadlineUtc) {
                state.Elapsed = true;
                return new SoftTerminationEvaluation(
                    SoftTerminationDecision.GraceElapsed,
                    TimeSpan.Zero,
                    state.DeadlineUtc);
            }

            // Remaining wait shrinks with each signal, e.g. deadline 12:00:30 observed at 12:00:10
            // reports 20s.
            return new SoftTerminationEvaluation(
                SoftTerminationDecision.Pending,
                state.DeadlineUtc - observedAt,
                state.DeadlineUtc);
        }
    }

    private sealed class State {
        public DateTimeOffset DeadlineUtc { get; set; }
        public DateTimeOffset LastSeenUtc { get; set; }
        public bool Elapsed { get; set; }
    }
}
