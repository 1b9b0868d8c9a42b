/*
 * Keeps a bounded, file-backed queue of keeper events waiting to be uploaded, plus a small map of
 * named transition states. RecordAsync stamps each event with the next device sequence and appends
 * it. TakeBatchAsync hands out a copy of the oldest events without removing them, and
 * RemoveBatchAsync deletes them by id once sent, so a failed send leaves them queued for the next
 * batch. Every change runs under one semaphore and rewrites the whole state as JSON. Events older
 * than seven days or beyond capacity are discarded and counted in DroppedCount, which is reported
 * with each batch and reduced once delivered.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

public sealed class KeeperEventOutbox
{
    public const int MaxEvents = 2000;
    public const int MaxEventsPerBatch = 200;
    /// <summary>
    /// Upper bound, in UTF-8 bytes of the serialized JSON, for one event's details; BoundDetails
    /// replaces anything larger with a marker.
    /// </summary>
    public const int MaxDetailsBytes = 4096;
    /// <summary>
    /// Cap on distinct transition keys; adding a new key at this size clears the whole map rather
    /// than evicting single entries.
    /// </summary>
    public const int MaxTransitions = 4096;
    public const string RecordedEventName = "keeper_event_recorded";
    public const string DroppedEventName = "keeper_event_outbox_dropped";
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };
    private readonly string _stateFilePath;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ISolleTorClock _clock;
    private readonly int _maxEvents;
    private readonly PersistedOutbox _state;
    /// <summary>
    /// Guards _state and the state file; the synchronous properties block on it and the async
    /// methods await it.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    public KeeperEventOutbox(
        IOptions<MonitoringOptions> options,
        MonitorDiagnostics diagnostics,
        ISolleTorClock clock,
        int maxEvents = MaxEvents)
    {
        _stateFilePath = MonitoringPathResolver.ResolveFilePath(
            options.Value,
            options.Value.KeeperEventOutboxFilePath);
        _diagnostics = diagnostics;
        _clock = clock;
        // Values below one become one, so the queue always keeps at least the newest event.
        _maxEvents = Math.Max(1, maxEvents);
        // The file is read once, synchronously, here; from then on the in-memory state is
        // authoritative and is only written back.
        _state = LoadFromDisk();
    }

    public string StateFilePath => _stateFilePath;
    public int Count
    {
        get
        {
            _mutex.Wait();
            try { return _state.Events.Count; }
            finally { _mutex.Release(); }
        }
    }
    public long DroppedCount
    {
        get
        {
            _mutex.Wait();
            try { return _state.DroppedCount; }
            finally { _mutex.Release(); }
        }
    }

    /// <summary>
    /// Returns a fresh copy, so callers cannot alter the stored entry outside the lock; null when
    /// the key was never set or has been cleared.
    /// </summary>
    public KeeperEventTransition? GetTransition(string key)
    {
        _mutex.Wait();
        try
        {
            return _state.Transitions.TryGetValue(key, out var value)
                ? new KeeperEventTransition { State = value.State, EventId = value.EventId }
                : null;
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task<string> RecordAsync(
        string kind,
        string platformAccountId,
        IReadOnlyDictionary<string, object?> details,
        string? causeEventId,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken,
        string? transitionKey = null,
        string transitionState = "")
    {
        // The event is built before taking the lock; the sequence number is assigned inside it so
        // that sequence order matches list order.
        var keeperEvent = new KeeperEventInput
        {
            EventId = Guid.NewGuid().ToString("N"),
            Kind = kind,
            OccurredAt = FormatUtc(occurredAtUtc),
            PlatformAccountId = platformAccountId,
            CauseEventId = string.IsNullOrWhiteSpace(causeEventId) ? null : causeEventId,
            Details = BoundDetails(details)
        };
        await _mutex.WaitAsync(cancellationToken);
        int droppedExpired, droppedFull;
        long droppedTotal;
        try
        {
            keeperEvent.DeviceSequence = _state.NextSequence++;
            _state.Events.Add(keeperEvent);
            if (transitionKey is not null)
                SetTransitionLocked(transitionKey, transitionState, keeperEvent.EventId);
            droppedExpired = DropExpiredLocked();
            // Oldest entries sit at the front, so trimming removes from index 0: with the default
            // cap of 2000 and 2001 entries after the append, one event goes and DroppedCount grows
            // by one.
            droppedFull = Math.Max(0, _state.Events.Count - _maxEvents);
            if (droppedFull > 0)
            {
                _state.Events.RemoveRange(0, droppedFull);
                _state.DroppedCount += droppedFull;
            }
            droppedTotal = _state.DroppedCount;
            // Saved before the lock is released; a failed save is only reported, and the event
            // stays queued in memory.
            await SaveLockedAsync(cancellationToken);
        }
        finally
        {
            _mutex.Release();
        }
        // Diagnostics are written after the lock is released, so a slow diagnostics sink does not
        // hold up other outbox calls.
        await _diagnostics.WriteAsync(RecordedEventName, new
        {
            event_id = keeperEvent.EventId,
            kind,
            platform_account_id = platformAccountId,
            cause_event_id = keeperEvent.CauseEventId,
            device_sequence = keeperEvent.DeviceSequence
        }, cancellationToken);
        await WriteDroppedAsync(droppedExpired, "expired", droppedTotal, cancellationToken);
        await WriteDroppedAsync(droppedFull, "full", droppedTotal, cancellationToken);
        return keeperEvent.EventId;
    }

    public async Task SetTransitionAsync(string key, string state, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            // A missing key counts as the empty state, so clearing an absent key or repeating the
            // current state returns without rewriting the file.
            var current = _state.Transitions.TryGetValue(key, out var value) ? value.State : string.Empty;
            if (string.Equals(current, state, StringComparison.Ordinal)) return;
            SetTransitionLocked(key, state, null);
            await SaveLockedAsync(cancellationToken);
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task<KeeperEventBatch?> TakeBatchAsync(
        int maxEvents,
        CancellationToken cancellationToken)
    {
        KeeperEventBatch? batch = null;
        await _mutex.WaitAsync(cancellationToken);
        int dropped;
        long droppedTotal;
        try
        {
            dropped = DropExpiredLocked();
            // Expired entries are pruned first so they are never sent; the file is rewritten only
            // when something was dropped.
            if (dropped > 0) await SaveLockedAsync(cancellationToken);
            droppedTotal = _state.DroppedCount;
            if (_state.Events.Count > 0)
            {
                // The request size is clamped to 1..200, so 0 yields at most one event and 500 at
                // most 200. The batch copies events in queue order, and they stay in the outbox
                // until RemoveBatchAsync.
                batch = new KeeperEventBatch(
                    _state.Events.Take(Math.Clamp(maxEvents, 1, MaxEventsPerBatch)).ToList(),
                    _state.DroppedCount);
            }
        }
        finally
        {
            _mutex.Release();
        }
        await WriteDroppedAsync(dropped, "expired", droppedTotal, cancellationToken);
        return batch;
    }

    public async Task RemoveBatchAsync(
        KeeperEventBatch batch,
        bool droppedCountDelivered,
        CancellationToken cancellationToken)
    {
        // Removal matches on event id, not position, so events recorded after the batch was taken
        // are unaffected, as are ids already trimmed or expired since.
        var sentIds = batch.Events.Select(item => item.EventId)
            .ToHashSet(StringComparer.Ordinal);
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            _state.Events.RemoveAll(item => sentIds.Contains(item.EventId));
            if (droppedCountDelivered)
                _state.DroppedCount = Math.Max(0, _state.DroppedCount - batch.DroppedCount);
            await SaveLockedAsync(cancellationToken);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Millisecond-precision UTC text with a literal Z, which DropExpiredLocked parses back; the
    /// invariant culture keeps digits and separators the same under any machine locale.
    /// </summary>
    public static string FormatUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture);

    private static JsonElement BoundDetails(IReadOnlyDictionary<string, object?> details)
    {
        // The size is measured on compact JSON because SerializerOptions disables indentation.
        // 4096 bytes passes; 4097 is replaced by a single details_dropped entry.
        var raw = JsonSerializer.SerializeToElement(details, SerializerOptions);
        var size = Encoding.UTF8.GetByteCount(raw.GetRawText());
        return size <= MaxDetailsBytes
            ? raw
            : JsonSerializer.SerializeToElement(
                new Dictionary<string, object?> { ["details_dropped"] = "over_4096_bytes" },
                SerializerOptions);
    }

    private void SetTransitionLocked(string key, string state, string? eventId)
    {
        // An empty state deletes the key instead of storing it, which is how a transition is
        // cleared.
        if (string.IsNullOrEmpty(state))
        {
            _state.Transitions.Remove(key);
            return;
        }
        // Updating an existing key never triggers the reset; only a new key arriving at 4096
        // entries clears them all before it is added, leaving a map of one.
        if (!_state.Transitions.ContainsKey(key) && _state.Transitions.Count >= MaxTransitions)
        {
            _state.Transitions.Clear();
            _diagnostics.WriteAsync("keeper_event_transitions_reset", new
            {
                max_transitions = MaxTransitions
            }, CancellationToken.None);
        }
        _state.Transitions[key] = new KeeperEventTransition { State = state, EventId = eventId };
    }

    private int DropExpiredLocked()
    {
        var cutoff = _clock.UtcNow - MaxAge;
        // Events whose OccurredAt fails to parse are kept, because the predicate requires a
        // successful parse; only parsed times strictly before now minus seven days are removed and
        // added to DroppedCount.
        var dropped = _state.Events.RemoveAll(item =>
            DateTimeOffset.TryParse(
                item.OccurredAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var occurredAt) &&
            occurredAt < cutoff);
        _state.DroppedCount += dropped;
        return dropped;
    }

    private async Task WriteDroppedAsync(
        int dropped,
        string reason,
        long droppedTotal,
        CancellationToken cancellationToken)
    {
        // Nothing is written for zero drops, so callers can pass every count without checking it.
        if (dropped <= 0) return;
        await _diagnostics.WriteAsync(
            DroppedEventName,
            new { dropped, reason, dropped_count = droppedTotal },
            cancellationToken);
    }

    private async Task SaveLockedAsync(CancellationToken cancellationToken)
    {
        // Each save writes to a uniquely named temporary file and then moves it over the state
        // file, so an interrupted write leaves the previous state file intact.
        var temporaryPath = $"{_stateFilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            var directory = Path.GetDirectoryName(_stateFilePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var payload = JsonSerializer.Serialize(_state, SerializerOptions);
            await File.WriteAllTextAsync(temporaryPath, payload, cancellationToken);
            File.Move(temporaryPath, _stateFilePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Write failures are reported and swallowed; the in-memory state keeps the change, and
            // the next successful save persists it.
            _ = _diagnostics.WriteAsync("keeper_event_outbox_save_failed", new
            {
                error = exception.Message
            }, CancellationToken.None);
        }
        finally
        {
            try
            {
                // After a successful move the temporary file is already gone; this only cleans up
                // after a failed write or move.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private PersistedOutbox LoadFromDisk()
    {
        // A missing, unreadable or malformed file starts an empty outbox, and that loss is not
        // reported.
        if (!File.Exists(_stateFilePath)) return new PersistedOutbox();
        try
        {
            var raw = File.ReadAllText(_stateFilePath);
            var loaded = JsonSerializer.Deserialize<PersistedOutbox>(raw, SerializerOptions);
            if (loaded is null) return new PersistedOutbox();
            // Entries without an id are removed, because batch removal matches on EventId.
            loaded.Events.RemoveAll(item => item is null || string.IsNullOrWhiteSpace(item.EventId));
            // Details that are not a JSON object, including an absent value, are replaced with an
            // empty object.
            foreach (var item in loaded.Events.Where(item => item.Details.ValueKind != JsonValueKind.Object))
                item.Details = JsonSerializer.SerializeToElement(new Dictionary<string, object?>(),
                    SerializerOptions);
            // Numbering starts at one at the lowest, even if the file held zero or a negative
            // value.
            loaded.NextSequence = Math.Max(1, loaded.NextSequence);
            return loaded;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new PersistedOutbox();
        }
    }

    /// <summary>
    /// The whole persisted document; the JSON names are the snake_case keys in the state file.
    /// </summary>
    private sealed class PersistedOutbox
    {
        [JsonPropertyName("next_sequence")]
        public long NextSequence { get; set; } = 1;
        [JsonPropertyName("dropped_count")]
        public long DroppedCount { get; set; }
        [JsonPropertyName("events")]
        public List<KeeperEventInput> Events { get; set; } = [];
        [JsonPropertyName("transitions")]
        public Dictionary<string, KeeperEventTransition> Transitions { get; set; } =
            new(StringComparer.Ordinal);
    }
}

public sealed class KeeperEventTransition
{
    [JsonPropertyName("event_id")]
    public string? EventId { get; set; }
    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;
}

public sealed record KeeperEventBatch(
    IReadOnlyList<KeeperEventInput> Events,
    long DroppedCount)
{
    /// <summary>
    /// Copies the events into a new list for the request body and carries the dropped count
    /// captured by TakeBatchAsync.
    /// </summary>
    public KeeperEventBatchRequest ToRequest() => new()
    {
        DroppedCount = DroppedCount,
        Events = [.. Events]
    };
}

public sealed class KeeperEventInput
{
    [JsonPropertyName("event_id")]
    public string EventId { get; set; } = string.Empty;
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("occurred_at")]
    public string OccurredAt { get; set; } = string.Empty;
    [JsonPropertyName("platform_account_id")]
    public string PlatformAccountId { get; set; } = string.Empty;
    /// <summary>
    /// Taken from NextSequence under the outbox lock; it rises by one for each recorded event and
    /// persists across restarts.
    /// </summary>
    [JsonPropertyName("device_sequence")]
    public long DeviceSequence { get; set; }
    [JsonPropertyName("cause_event_id")]
    public string? CauseEventId { get; set; }
    [JsonPropertyName("details")]
    public JsonElement Details { get; set; }
}

public sealed class KeeperEventBatchRequest
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; } = 1;
    [JsonPropertyName("events")]
    public List<KeeperEventInput> Events { get; init; } = [];
    [JsonPropertyName("dropped_count")]
    public long DroppedCount { get; init; }
}

public sealed class KeeperEventIngestResponse
{
    [JsonPropertyName("accepted")]
    public int Accepted { get; init; }
    [JsonPropertyName("duplicates")]
    public int Duplicates { get; init; }
}
