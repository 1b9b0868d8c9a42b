/*
 * Keeps a UTC clock that is computed as an anchor wall time plus raw monotonic elapsed
 * milliseconds, so the raw wall clock never feeds the reported time directly, and that time never
 * moves backward. The constructor seeds the anchor from the persisted high-water mark. SampleAsync
 * is meant to run periodically. Under the lock it re-anchors on a fresh server date or on budgeted
 * offline forward drift, judges tamper, tracks episodes and decides whether to persist. After
 * releasing the lock it logs, writes diagnostics and saves the high-water mark. UtcNow and
 * SampleAsync share the anchor and high-water state through the same lock.
 */
using SolleTor.Monitor.Abstractions;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Wall-clock tamper resistance layered over the raw <see cref="ISolleTorClock"/>.
/// Enforcement never reads the raw wall clock: it advances a monotonic anchor projection and
/// re-anchors on a fresh verified server date, or on a bounded forward drift while offline.
/// The projection is monotonically non-decreasing and its high-water mark is persisted so it
/// survives restarts, while tamper episodes are surfaced as detected rather than silently absorbed.
/// </summary>
public sealed class TamperResistantClock : ITamperResistantClock, ISolleTorClock
{
    /// <summary>
    /// Labels for the From and To fields of a source-change event: server while a fresh server
    /// observation is in use, monotonic otherwise.
    /// </summary>
    private const string ServerSource = "server";
    private const string MonotonicSource = "monotonic";
    // Floor on the forward drift tolerated while no fresh server observation is available.
    private static readonly TimeSpan OfflineServerLagFloor = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Supplies both readings. Its wall time becomes the anchor only at construction and on a
    /// budgeted offline drift; otherwise it is only compared against trusted time.
    /// </summary>
    private readonly ISolleTorClock _raw;
    private readonly TamperResistantClockStateStore _store;
    private readonly IServerTimeSource _serverTime;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ILogger<TamperResistantClock> _logger;
    private readonly TimeSpan _tolerance;
    private readonly TimeSpan _serverTimeMaxAge;
    private readonly long _offlineBudgetSecondsPerHour;
    /// <summary>
    /// The high-water mark is saved only once it has moved at least this far past the last saved
    /// value, unless forcePersist is set.
    /// </summary>
    private readonly TimeSpan _persistThreshold = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Guards every mutable field below; UtcNow and the synchronous part of SampleAsync both run
    /// under it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Together with _anchorWallUtc this defines the projection: anchor wall time plus (current
    /// monotonic minus this value).
    /// </summary>
    private long _anchorMonotonicMs;
    private DateTimeOffset _anchorWallUtc;
    /// <summary>
    /// The largest instant handed out or recorded; projections below it are clamped up to it.
    /// </summary>
    private DateTimeOffset _highWaterUtc;
    /// <summary>
    /// Advanced only after a successful save, so a failed save leaves the gap open and the next
    /// sample retries.
    /// </summary>
    private DateTimeOffset _lastPersistedHighWaterUtc;
    private bool _serverSourced;
    /// <summary>
    /// The offline drift budget accrues from this origin and is spent by accepted drifts. Both are
    /// reset whenever a fresh server date re-anchors.
    /// </summary>
    private long _budgetOriginMonotonicMs;
    private TimeSpan _budgetSpent;
    /// <summary>
    /// Null while no tamper is in progress. _episodeCounter is pre-incremented, so the first
    /// episode id is 1.
    /// </summary>
    private TamperEpisode? _episode;
    private int _episodeCounter;

    public TamperResistantClock(
        ISolleTorClock raw,
        TamperResistantClockStateStore store,
        IServerTimeSource serverTime,
        MonitorDiagnostics diagnostics,
        IOptions<MonitoringOptions> options,
        ILogger<TamperResistantClock> logger)
    {
        _raw = raw;
        _store = store;
        _serverTime = serverTime;
        _diagnostics = diagnostics;
        _logger = logger;
        // A configured tolerance or max age of 0 or less becomes 1 second.
        _tolerance = TimeSpan.FromSeconds(Math.Max(1, options.Value.ClockTamperToleranceSeconds));
        _serverTimeMaxAge = TimeSpan.FromSeconds(Math.Max(1, options.Value.ClockServerTimeMaxAgeSeconds));
        // The budget is seconds of forward slew earned per hour of monotonic time, kept in
        // 0..3600; 3600 would allow the wall clock to run twice as fast.
        _offlineBudgetSecondsPerHour = Math.Clamp(options.Value.ClockOfflineForwardDriftBudgetSecondsPerHour, 0, 3600);

        // Rehydrate the high-water mark before any enforcement decision is made, so a
        // backward jump across a restart cannot surface any instant the prior process vouched for.
        var rawUtcAtStart = _raw.UtcNow;
        // Null when nothing was saved yet.
        var persisted = _store.HighWaterUtc;
        _anchorMonotonicMs = _raw.MonotonicMilliseconds;
        // The later of the persisted mark and the raw wall time wins. For example, raw 10:00 and
        // persisted 10:05 give an anchor of 10:05, and UtcNow then advances from 10:05 with
        // monotonic time.
        _anchorWallUtc = persisted is not null && persisted.Value > rawUtcAtStart ? persisted.Value : rawUtcAtStart;
        _highWaterUtc = _anchorWallUtc;
        // With nothing persisted, the anchor counts as already saved, so no write happens until it
        // advances 30 s or a forced persist.
        _lastPersistedHighWaterUtc = persisted ?? _anchorWallUtc;
        _budgetOriginMonotonicMs = _anchorMonotonicMs;
    }

    /// <summary>
    /// Passed through from the raw source with no clamping, unlike UtcNow.
    /// </summary>
    public long MonotonicMilliseconds => _raw.MonotonicMilliseconds;

    public DateTimeOffset UtcNow
    {
        get
        {
            lock (_gate)
            {
                // Takes the lock because ProjectLocked writes _highWaterUtc.
                return ProjectLocked();
            }
        }
    }

    private DateTimeOffset ProjectLocked()
    {
        // Example: anchor 12:00:00 at monotonic 5000, now 8000, gives 12:00:03. If the high-water
        // mark is 12:00:04, 12:00:04 is returned instead.
        var elapsedMs = _raw.MonotonicMilliseconds - _anchorMonotonicMs;
        if (elapsedMs < 0)
        {
            // Suspend/resume and clock-source changes can reset the raw monotonic source. Stay
            // frozen until it passes the anchor again.
            elapsedMs = 0;
        }

        var now = _anchorWallUtc + TimeSpan.FromMilliseconds(elapsedMs);
        if (now < _highWaterUtc)
        {
            now = _highWaterUtc;
        }

        // Writing the result back means later reads cannot return anything earlier.
        _highWaterUtc = now;
        return now;
    }

    public async Task SampleAsync(CancellationToken cancellationToken, bool forcePersist = false)
    {
        // Events are collected under the lock and emitted after it, because awaiting is not
        // allowed inside a lock block.
        ClockSourceChange? sourceChange = null;
        ClockTamperObservation? tamper = null;
        ClockReanchorObservation? reanchor = null;
        ClockEpisodeEnd? episodeEnd = null;
        DateTimeOffset highWaterToPersist = default;
        var shouldPersist = false;

        lock (_gate)
        {
            var observation = _serverTime.Latest;
            var wallUtc = _raw.UtcNow;
            var monotonic = _raw.MonotonicMilliseconds;
            var server = ReadServerTime(observation, monotonic);
            // The pre-sample projection from the old anchor. Unlike ProjectLocked it does not zero
            // a negative elapsed time; the clamped copy below is the baseline for reanchor
            // movement.
            var projectedBefore = _anchorWallUtc + TimeSpan.FromMilliseconds(monotonic - _anchorMonotonicMs);
            var projectedBeforeClamped = projectedBefore > _highWaterUtc ? projectedBefore : _highWaterUtc;

            var previousSource = _serverSourced;
            // The previous value is kept so that a transition between fresh and not fresh can be
            // reported.
            _serverSourced = server.IsFresh;

            string? reanchorSource = null;
            TimeSpan drift;
            bool tampered;
            if (server.IsFresh)
            {
                // A fresh verified server observation re-anchors the projection; the wall clock
                // is then judged against the server date within the configured tolerance.
                var serverProjected = server.ServerProjectedUtc!.Value;
                // The anchor moves even if the server date lies behind the high-water mark.
                // Trusted time then holds at the mark until the projection catches up.
                _anchorMonotonicMs = monotonic;
                _anchorWallUtc = serverProjected;
                reanchorSource = "server_date";
                _budgetOriginMonotonicMs = monotonic;
                _budgetSpent = TimeSpan.Zero;
                // Positive drift means the wall clock is ahead of the server. Example: tolerance 5
                // s, server 12:00:00, wall 12:00:07 gives 7 s, which is tampered, while
                // enforcement still follows the server.
                drift = wallUtc - serverProjected;
                tampered = drift.Duration() > _tolerance;
            }
            else
            {
                drift = wallUtc - projectedBefore;
                // Only forward drift within the remaining budget is absorbed. Example: 60 s/h, 30
                // min since origin and 10 s spent leaves 20 s. A 15 s drift is accepted and raises
                // spent to 25 s; a 25 s drift is not accepted.
                if (drift > TimeSpan.Zero && drift <= RemainingOfflineBudgetLocked(monotonic))
                {
                    // Bounded, exhaustible forward slew while offline.
                    _anchorMonotonicMs = monotonic;
                    _anchorWallUtc = wallUtc;
                    _budgetSpent += drift;
                    reanchorSource = "offline_drift_budget";
                    tampered = false;
                }
                else
                {
                    // An unabsorbed forward drift over 2 s, or a backward drift beyond tolerance,
                    // is tamper. Smaller forward drift or backward drift within tolerance is
                    // tolerated without re-anchoring, and zero drift also lands here.
                    tampered = drift > OfflineServerLagFloor || drift < -_tolerance;
                }
            }

            // ProjectLocked re-reads the raw clock, which carries microsecond monotonic jitter
            // between two back-to-back reads; the projection is computed from this snapshot instead.
            var projectedUtc = _anchorWallUtc + TimeSpan.FromMilliseconds(monotonic - _anchorMonotonicMs);
            // The high-water mark is only ever raised here, never lowered by a backward re-anchor.
            if (projectedUtc > _highWaterUtc)
            {
                _highWaterUtc = projectedUtc;
            }

            var trustedUtc = _highWaterUtc;

            // _serverSourced starts false, so a first sample with a fresh observation reports a
            // monotonic-to-server change.
            if (previousSource != server.IsFresh)
            {
                sourceChange = new ClockSourceChange(
                    previousSource ? ServerSource : MonotonicSource,
                    server.IsFresh ? ServerSource : MonotonicSource,
                    server.ReasonName,
                    server.ObservationAge,
                    server.ServerProjectedUtc,
                    trustedUtc);
            }

            // Only forward movement larger than the tolerance is reported. Example: tolerance 5 s,
            // baseline 12:00:00, trusted 12:00:20 gives a 20 s reanchor event; 3 s or a backward
            // move gives none.
            var reanchorMovement = trustedUtc - projectedBeforeClamped;
            if (reanchorSource is not null && reanchorMovement > _tolerance)
            {
                reanchor = new ClockReanchorObservation(
                    wallUtc,
                    projectedBeforeClamped,
                    server.IsFresh ? server.ServerProjectedUtc : null,
                    reanchorMovement,
                    reanchorSource,
                    server.IsFresh ? server.ObservationAge : null,
                    _episode?.Id);
            }

            if (tampered)
            {
                var verdict = ServerCorroboration.For(drift, server);
                if (_episode is null)
                {
                    // The first tampered sample opens an episode and reports it immediately.
                    _episode = new TamperEpisode(++_episodeCounter, drift, monotonic);
                    tamper = new ClockTamperObservation(wallUtc, trustedUtc, drift, _episode.Id, "episode_started", verdict);
                }
                else
                {
                    _episode.ClampedSamples++;
                    // A further report needs the drift to change by more than the larger of the
                    // last reported drift and the tolerance. Example: reported 60 s and tolerance
                    // 5 s; 100 s is silent, 130 s is reported and becomes the new reference.
                    var floor = _episode.ReportedDrift.Duration() > _tolerance ? _episode.ReportedDrift.Duration() : _tolerance;
                    if ((drift - _episode.ReportedDrift).Duration() > floor)
                    {
                        _episode.ReportedDrift = drift;
                        tamper = new ClockTamperObservation(wallUtc, trustedUtc, drift, _episode.Id, "drift_changed", verdict);
                    }
                }
            }
            else
            {
                // Any untampered sample closes an open episode; the reason is reanchored only when
                // a reanchor event was produced in this same sample.
                episodeEnd = EndEpisodeLocked(reanchor is not null ? "reanchored" : "wall_agrees", wallUtc, drift, monotonic);
            }

            // The decision is made under the lock, but the write happens after it, using the
            // captured value.
            if (forcePersist || _highWaterUtc - _lastPersistedHighWaterUtc >= _persistThreshold)
            {
                shouldPersist = true;
                highWaterToPersist = _highWaterUtc;
            }
        }

        // Events are emitted in a fixed order: source change, reanchor, episode cleared, tamper
        // detected.
        if (sourceChange is not null)
        {
            _logger.LogInformation(
                "Clock source changed from {From} to {To} ({Reason}); trusted time {Trusted:o}.",
                sourceChange.From,
                sourceChange.To,
                sourceChange.Reason,
                sourceChange.TrustedUtc);
            await WriteDiagnosticAsync(
                "clock_source_changed",
                new
                {
                    from = sourceChange.From,
                    to = sourceChange.To,
                    reason = sourceChange.Reason,
                    observationAgeSeconds = (long?)sourceChange.ObservationAge?.TotalSeconds,
                    serverProjectedUtc = sourceChange.ServerProjectedUtc,
                    trustedUtc = sourceChange.TrustedUtc
                },
                cancellationToken);
        }

        if (reanchor is not null)
        {
            _logger.LogInformation(
                "Clock re-anchored ({Source}): trusted time moved {DriftSeconds}s forward from {Previous:o}; wall clock {Wall:o}.",
                reanchor.Source,
                (long)reanchor.Drift.TotalSeconds,
                reanchor.PreviousTrustedUtc,
                reanchor.WallUtc);
            await WriteDiagnosticAsync(
                "clock_reanchored",
                new
                {
                    wallUtc = reanchor.WallUtc,
                    previousTrustedUtc = reanchor.PreviousTrustedUtc,
                    serverProjectedUtc = reanchor.ServerProjectedUtc,
                    movedSeconds = (long)reanchor.Drift.TotalSeconds,
                    source = reanchor.Source,
                    observationAgeSeconds = (long?)reanchor.ObservationAge?.TotalSeconds,
                    episodeId = reanchor.EpisodeId
                },
                cancellationToken);
        }

        if (episodeEnd is not null)
        {
            _logger.LogInformation(
                "Clock tamper episode {Episode} cleared ({Reason}) after {ClampedSamples} clamped samples.",
                episodeEnd.EpisodeId,
                episodeEnd.Reason,
                episodeEnd.ClampedSamples);
            await WriteDiagnosticAsync(
                "clock_tamper_cleared",
                new
                {
                    reason = episodeEnd.Reason,
                    episodeId = episodeEnd.EpisodeId,
                    wallUtc = episodeEnd.WallUtc,
                    trustedUtc = episodeEnd.TrustedUtc,
                    maxDriftSeconds = (long)episodeEnd.Drift.TotalSeconds,
                    clampedSamples = episodeEnd.ClampedSamples,
                    durationSeconds = episodeEnd.EpisodeMonotonicMs / 1000,
                },
                cancellationToken);
        }

        if (tamper is not null)
        {
            _logger.LogWarning(
                "Clock tamper detected: wall clock {Wall:o} differs from trusted time {Trusted:o} by {DriftSeconds}s; enforcement stays on trusted time.",
                tamper.WallUtc,
                tamper.TrustedUtc,
                (long)tamper.Drift.TotalSeconds);
            await WriteDiagnosticAsync(
                "clock_tamper_detected",
                new
                {
                    wallUtc = tamper.WallUtc,
                    trustedUtc = tamper.TrustedUtc,
                    driftSeconds = (long)tamper.Drift.TotalSeconds,
                    direction = tamper.Drift > TimeSpan.Zero ? "forward" : "backward",
                    episodeId = tamper.EpisodeId,
                    reason = tamper.Reason,
                    verdict = tamper.Corroboration.VerdictName,
                    serverProjectedUtc = tamper.Corroboration.ServerProjectedUtc,
                    serverVerdictAgeSeconds = (long?)tamper.Corroboration.ObservationAge?.TotalSeconds
                },
                cancellationToken);
        }

        if (shouldPersist)
        {
            try
            {
                // Cancellation propagates to the caller. Other save failures are logged and leave
                // _lastPersistedHighWaterUtc unchanged.
                await _store.SaveAsync(highWaterToPersist, cancellationToken);
                _lastPersistedHighWaterUtc = highWaterToPersist;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "Failed to persist tamper-resistant clock high-water mark.");
            }
        }
    }

    /// <summary>
    /// Converts the latest server observation into a reading classed as none, stale or fresh,
    /// measured on the caller's monotonic snapshot.
    /// </summary>
    private ServerTimeReading ReadServerTime(ServerTimeObservation? observation, long monotonic)
    {
        if (observation is null)
        {
            return ServerTimeReading.None;
        }

        // The verified server date is projected forward by its own monotonic elapsed time;
        // that comparison is wall-clock-independent.
        var elapsedMs = monotonic - observation.ReceivedMonotonicMilliseconds;
        var age = TimeSpan.FromMilliseconds(elapsedMs);
        // Example: server date 12:00:00 received at monotonic 1000, now 4000, gives a projection
        // of 12:00:03 and an age of 3 s.
        var projected = observation.ServerDateUtc + age;
        // A negative elapsed time or an age over the max counts as stale. The projection and age
        // are still returned so that diagnostics can report them.
        if (elapsedMs < 0 || age > _serverTimeMaxAge)
        {
            return new ServerTimeReading(ServerTimeState.Stale, projected, age);
        }

        return new ServerTimeReading(ServerTimeState.Fresh, projected, age);
    }

    private TimeSpan RemainingOfflineBudgetLocked(long monotonic)
    {
        var elapsedMs = Math.Max(0, monotonic - _budgetOriginMonotonicMs);
        // Earned budget equals rate times elapsed over one hour, in ticks. Example: 60 s/h over
        // 1,800,000 ms gives 60·1,800,000·10,000/3600 = 300,000,000 ticks, which is 30 s.
        var earned = TimeSpan.FromTicks(_offlineBudgetSecondsPerHour * elapsedMs * TimeSpan.TicksPerMillisecond / 3600);
        var remaining = earned - _budgetSpent;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Returns null when no episode is open. Otherwise it snapshots the episode with the current
    /// drift and the monotonic duration since it started, then clears it.
    /// </summary>
    private ClockEpisodeEnd? EndEpisodeLocked(string reason, DateTimeOffset wallUtc, TimeSpan drift, long monotonic)
    {
        if (_episode is null)
        {
            return null;
        }

        var end = new ClockEpisodeEnd(_episode.Id, reason, wallUtc, _highWaterUtc, drift, _episode.ClampedSamples, Math.Max(0L, monotonic - _episode.StartedMonotonicMs));
        _episode = null;
        return end;
    }

    /// <summary>
    /// Failures other than cancellation are logged and swallowed, so one failing event does not
    /// stop later events or the persistence step.
    /// </summary>
    private async Task WriteDiagnosticAsync(string eventName, object payload, CancellationToken cancellationToken)
    {
        try
        {
            await _diagnostics.WriteAsync(eventName, payload, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Failed to write {EventName} diagnostic.", eventName);
        }
    }

    private enum ServerTimeState
    {
        NoObservation,
        Stale,
        Fresh,
    }

    /// <summary>
    /// State plus projected server date and age; both are null only for None.
    /// </summary>
    private sealed record ServerTimeReading(ServerTimeState State, DateTimeOffset? ServerProjectedUtc, TimeSpan? ObservationAge)
    {
        public static readonly ServerTimeReading None = new(ServerTimeState.NoObservation, null, null);

        public bool IsFresh => State == ServerTimeState.Fresh;

        /// <summary>
        /// Supplies the reason carried by source-change events.
        /// </summary>
        public string ReasonName => State switch
        {
            ServerTimeState.Stale => "observation_stale",
            ServerTimeState.Fresh => "observation_fresh",
            _ => "no_observation",
        };
    }

    // Never serialized: only the VerdictName strings reach diagnostic payloads.
    private enum CorroborationVerdict
    {
        NoObservation,
        ObservationStale,
        ServerDisagrees,
        /// <summary>
        /// Chosen for any negative drift, whatever the server state.
        /// </summary>
        BackwardNeverAccepted,
    }

    // Server corroboration evidence attached to clock tamper events.
    private sealed record ServerCorroboration(CorroborationVerdict Verdict, DateTimeOffset? ServerProjectedUtc, TimeSpan? ObservationAge)
    {
        // Backward tamper is unconditional: even a currently verified server date
        // cannot cash a backward drift.
        public static ServerCorroboration For(TimeSpan drift, ServerTimeReading server) => new(
            drift < TimeSpan.Zero
                ? CorroborationVerdict.BackwardNeverAccepted
                : server.State switch
                {
                    ServerTimeState.Stale => CorroborationVerdict.ObservationStale,
                    ServerTimeState.Fresh => CorroborationVerdict.ServerDisagrees,
                    _ => CorroborationVerdict.NoObservation,
                },
            server.ServerProjectedUtc,
            server.ObservationAge);

        /// <summary>
        /// The string written as the verdict field in tamper diagnostics.
        /// </summary>
        public string VerdictName => Verdict switch
        {
            CorroborationVerdict.NoObservation => "no_observation",
            CorroborationVerdict.ObservationStale => "observation_stale",
            CorroborationVerdict.ServerDisagrees => "server_disagrees",
            CorroborationVerdict.BackwardNeverAccepted => "backward_never_accepted",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Snapshot of a server/monotonic transition, built under the lock and emitted after it.
    /// </summary>
    private sealed record ClockSourceChange(
        string From,
        string To,
        string Reason,
        TimeSpan? ObservationAge,
        DateTimeOffset? ServerProjectedUtc,
        DateTimeOffset TrustedUtc);

    /// <summary>
    /// Snapshot for a tamper report; Reason is episode_started or drift_changed.
    /// </summary>
    private sealed record ClockTamperObservation(
        DateTimeOffset WallUtc,
        DateTimeOffset TrustedUtc,
        TimeSpan Drift,
        int EpisodeId,
        string Reason,
        ServerCorroboration Corroboration);

    /// <summary>
    /// Snapshot of a reanchor whose forward movement exceeded tolerance; EpisodeId links it to an
    /// open tamper episode, if any.
    /// </summary>
    private sealed record ClockReanchorObservation(
        DateTimeOffset WallUtc,
        DateTimeOffset PreviousTrustedUtc,
        DateTimeOffset? ServerProjectedUtc,
        TimeSpan Drift,
        string Source,
        TimeSpan? ObservationAge,
        int? EpisodeId);

    /// <summary>
    /// Snapshot of a closed episode; EpisodeMonotonicMs is its duration in monotonic milliseconds.
    /// </summary>
    private sealed record ClockEpisodeEnd(
        int EpisodeId,
        string Reason,
        DateTimeOffset WallUtc,
        DateTimeOffset TrustedUtc,
        TimeSpan Drift,
        int ClampedSamples,
        long EpisodeMonotonicMs);

    /// <summary>
    /// Mutable episode state, read and changed only under the clock's lock.
    /// </summary>
    private sealed class TamperEpisode
    {
        public TamperEpisode(int id, TimeSpan reportedDrift, long startedMonotonicMs)
        {
            Id = id;
            ReportedDrift = reportedDrift;
            StartedMonotonicMs = startedMonotonicMs;
            // Starts at 1 because the sample that opens the episode counts as clamped.
            ClampedSamples = 1;
        }

        public int Id { get; }
        public TimeSpan ReportedDrift { get; set; }
        public long StartedMonotonicMs { get; }
        public int ClampedSamples { get; set; }
    }
}
