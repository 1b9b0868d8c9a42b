using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Injectable time, jitter, and wait for the backoff: random jitter makes a real-delay assertion
/// non-deterministic if the test doesn't control it.
/// </summary>
public sealed record RefreshBackoffEnvironment(
    Func<DateTimeOffset> Now,
    Func<double> UnitRandom,
    Func<TimeSpan, CancellationToken, Task>? Delay = null)
{
    public static RefreshBackoffEnvironment Live { get; } = new(
        Now: () => DateTimeOffset.UtcNow,
        UnitRandom: () => Random.Shared.NextDouble(),
        Delay: null);

    /// <summary>
    /// A null Delay falls back to Task.Delay, so only tests need to supply one.
    /// </summary>
    public Task Wait(TimeSpan delay, CancellationToken cancellationToken)
        => (Delay ?? Task.Delay)(delay, cancellationToken);
}

/// <summary>
/// Emitted exactly where the backoff changes state: engaged on a failure it produces, cleared on
/// the success ending a streak that actually produced one.
/// </summary>
internal sealed record RefreshBackoffRecord(
    string Status,
    string DeviceId,
    int ConsecutiveFailures,
    double? DelaySeconds = null,
    int? StatusCode = null,
    int? SuppressedAttempts = null,
    double? OutageSeconds = null)
{
    public const string EventName = "remote_token_refresh_backoff";

    /// <summary>
    /// Engaged and cleared records expose different fields, so each payload carries only its own
    /// state's values.
    /// </summary>
    public object ToPayload() => Status switch
    {
        "engaged" => new
        {
            status = Status,
            device_id = DeviceId,
            consecutive_failures = ConsecutiveFailures,
            delay_seconds = DelaySeconds,
            status_code = StatusCode
        },
        _ => new
        {
            status = Status,
            device_id = DeviceId,
            consecutive_failures = ConsecutiveFailures,
            suppressed_attempts = SuppressedAttempts,
            outage_seconds = OutageSeconds
        }
    };
}

/// <summary>
/// Tracks one refresh attempt: <see cref="Sent"/> becomes true only once the attempt has passed
/// the backoff gate, and <see cref="StatusCode"/> carries the server status for a failure record.
/// </summary>
internal sealed class RefreshAttempt
{
    private readonly RefreshBackoff _backoff;

    internal RefreshAttempt(RefreshBackoff backoff) => _backoff = backoff;

    public bool Sent { get; private set; }

    public int? StatusCode { get; set; }

    /// <summary>
    /// Admit-plus-send as one step: a successful admit here is what marks the attempt Sent, so an
    /// attempt that was never admitted can't be recorded as a failure, whatever the caller does
    /// after (assert in a test, or fall through to building the request).
    /// </summary>
    public bool TryBegin()
    {
        if (!_backoff.Admit())
            return false;

        Sent = true;

        return true;
    }
}

/// <summary>
/// Capped exponential backoff with 50-100% jitter (base 5s doubling per consecutive
/// failure, capped at 300s, i.e. 2.5 to 5 minute delays once the cap is reached).
/// Process-local: the state lives in this instance only.
/// </summary>
internal sealed class RefreshBackoff
{
    internal static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(5);

    private readonly RefreshBackoffEnvironment _environment;
    private readonly object _gate = new();
    private int _consecutiveFailures;
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;
    private int _suppressedAttempts;
    private DateTimeOffset? _firstFailureAt;

    public RefreshBackoff(RefreshBackoffEnvironment environment)
        => _environment = environment;

    public bool Admit()
    {
        lock (_gate)
        {
            // Admission is purely time-based; once the delay has passed every caller is let
            // through until the next failure.
            if (_environment.Now() >= _notBefore)
                return true;

            // Refused calls are counted so the "cleared" record reports how many were held back.
            _suppressedAttempts++;

            return false;
        }
    }

    public RefreshBackoffRecord RecordFailure(string deviceId, int? statusCode)
    {
        lock (_gate)
        {
            var now = _environment.Now();
            _consecutiveFailures++;
            // Kept from the first failure of the streak so a later "cleared" record can report the
            // whole outage.
            _firstFailureAt ??= now;

            // Doubling is capped at 2^16 before the 300s clamp so the power stays finite and
            // small; example: third failure gives 5 * 2^2 = 20s before jitter.
            var uncappedSeconds = BaseDelay.TotalSeconds
                                  * Math.Pow(2, Math.Min(_consecutiveFailures - 1, 16));
            // Jitter keeps between half and all of the capped delay: 20s becomes 10s to 20s, and
            // at the cap 150s to 300s.
            var delaySeconds = Math.Min(MaxDelay.TotalSeconds, uncappedSeconds)
                               * (0.5 + (0.5 * _environment.UnitRandom()));

            _notBefore = now.AddSeconds(delaySeconds);

            return new RefreshBackoffRecord(
                Status: "engaged",
                DeviceId: deviceId,
                ConsecutiveFailures: _consecutiveFailures,
                DelaySeconds: delaySeconds,
                StatusCode: statusCode);
        }
    }

    public RefreshBackoffRecord? RecordSuccess(string deviceId)
    {
        lock (_gate)
        {
            var record = _consecutiveFailures > 0
                ? new RefreshBackoffRecord(
                    Status: "cleared",
                    DeviceId: deviceId,
                    ConsecutiveFailures: _consecutiveFailures,
                    SuppressedAttempts: _suppressedAttempts,
                    OutageSeconds: _firstFailureAt is { } since
                        ? (_environment.Now() - since).TotalSeconds
                        : null)
                : null;

            // Any success ends the streak entirely, so the next failure starts again from the 5s
            // base.
            _consecutiveFailures = 0;
            _notBefore = DateTimeOffset.MinValue;
            _suppressedAttempts = 0;
            _firstFailureAt = null;

            return record;
        }
    }

    /// <summary>
    /// Runs <paramref name="attempt"/> and records the outcome of an attempt that passed the
    /// backoff gate: a null result, or an exception while not cancelled, counts as a failure; a
    /// result counts as success. Attempts that were not admitted skip the write, and their
    /// exceptions propagate unchanged.
    /// </summary>
    public async Task<TSession?> RunAsync<TSession>(
        string deviceId,
        Func<RefreshAttempt, Task<TSession?>> attempt,
        Func<RefreshBackoffRecord, Task> write,
        CancellationToken cancellationToken)
        where TSession : class
    {
        var state = new RefreshAttempt(this);
        TSession? result;

        try
        {
            result = await attempt(state);
        }
        catch (Exception) when (state.Sent && !cancellationToken.IsCancellationRequested)
        {
            await write(RecordFailure(deviceId, state.StatusCode));

            throw;
        }

        // A refused attempt returns here untouched, so suppression never resets the streak or
        // writes a record.
        if (!state.Sent)
            return result;

        if (result is null)
        {
            await write(RecordFailure(deviceId, state.StatusCode));
        }
        else if (RecordSuccess(deviceId) is { } record)
        {
            await write(record);
        }

        return result;
    }
}
