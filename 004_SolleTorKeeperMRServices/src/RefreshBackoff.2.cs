namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Injected time and randomness for refresh backoff (production uses <c>DateTimeOffset.UtcNow</c> and shared RNG).
/// </summary>
/// <param name="Now">Current UTC time.</param>
/// <param name="UnitRandom">Uniform in [0, 1).</param>
public sealed record RefreshBackoffEnvironment(
    Func<DateTimeOffset> Now,
    Func<double> UnitRandom)
{
    /// <summary>Production environment.</summary>
    public static RefreshBackoffEnvironment Live { get; } = new RefreshBackoffEnvironment(() => DateTimeOffset.UtcNow, () => Random.Shared.NextDouble());
}

/// <summary>
/// Structured records for <c>remote_token_refresh_backoff</c> — the keeper's voice on a refresh
/// outage. A failing token POST must never become a per-event diagnostic.
/// </summary>
/// <param name="Status"><c>"engaged"</c>, <c>"suppressed"</c>, or <c>"cleared"</c>.</param>
/// <param name="DeviceId">Device the refresh concerns.</param>
/// <param name="ConsecutiveFailures">Length of the current failure streak.</param>
/// <param name="DelaySeconds">Chosen backoff delay; present on engaged records.</param>
/// <param name="StatusCode">HTTP status of the failing refresh, when there was one.</param>
/// <param name="SuppressedAttempts">Refreshes withheld during the outage; present on cleared records.</param>
/// <param name="OutageSeconds">Length of the outage; present on cleared records.</param>
internal sealed record RefreshBackoffRecord(
    string Status,
    string DeviceId,
    int ConsecutiveFailures,
    double? DelaySeconds = null,
    int? StatusCode = null,
    int? SuppressedAttempts = null,
    double? OutageSeconds = null)
{
    /// <summary>Event name; durable records are not rate-shaped and must survive replay.</summary>
    public const string EventName = "remote_token_refresh_backoff";

    /// <summary>
    /// Shapes the record as a diagnostics payload: engaged records carry the delay and status
    /// code, all others the suppressed attempts and the outage length.
    /// </summary>
    public object ToPayload()
    {
        // Only "engaged" gets the delay and status code; "cleared", and any other status, falls
        // through to the suppressed-attempts and outage-length shape.
        return Status == "engaged"
            ? new { status = Status, device_id = DeviceId, consecutive_failures = ConsecutiveFailures, delay_seconds = DelaySeconds, status_code = StatusCode }
            : new { status = Status, device_id = DeviceId, consecutive_failures = ConsecutiveFailures, suppressed_attempts = SuppressedAttempts, outage_seconds = OutageSeconds };
    }
}

/// <summary>
/// Handed to <see cref="RefreshBackoff.RunAsync{TSession}"/> so the refresh closure can declare,
/// at the point of its call, whether it reached the network.
/// </summary>
/// <remarks>
/// This is the whole point of the type. Detecting "a session that was never sent" afterwards by
/// inspecting credentials — <c>AccessToken</c>/<c>RefreshToken</c> — misfires on the restore
/// path, where a session reused without a network call looks identical and clears the backoff
/// the refresh it never ran just entered. Only the closure knows what it actually did, so it
/// says so.
/// </remarks>
internal sealed class RefreshAttempt
{
    private readonly RefreshBackoff _backoff;

    internal RefreshAttempt(RefreshBackoff backoff) => _backoff = backoff;

    /// <summary>True once the refresh actually reached the network.</summary>
    public bool Sent { get; private set; }

    /// <summary>HTTP status of the refresh, for the diagnostics record a failure writes.</summary>
    public int? StatusCode { get; set; }

    /// <summary>
    /// Asks whether a refresh may run now. <c>false</c> is a successful, zero-cost return — the
    /// caller falls back to its persisted session exactly as when a fresh session already
    /// exists, so a mirror backs off to local ownership, not to a hard stop.
    /// </summary>
    /// <returns><c>false</c> when an outage-backoff window is open.</returns>
    public bool TryBegin()
    {
        // A refused admission leaves Sent false, so RunAsync records neither failure nor success
        // for this call.
        if (!_backoff.Admit())
        {
            return false;
        }

        // Sent is set only after admission, so a closure that never calls TryBegin counts as a
        // reuse and leaves the backoff untouched.
        Sent = true;
        return true;
    }
}

/// <summary>
/// Bounds refresh attempts through an outage: exponential delay with jitter, with bounded
/// suppression so an outage cannot become a POST storm.
/// </summary>
internal sealed class RefreshBackoff
{
    /// <summary>First-failure delay; doubles per consecutive failure.</summary>
    internal static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(5);

    /// <summary>Delay ceiling. Five minutes: an outage is re-probed no slower than this.</summary>
    internal static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(5);

    private readonly RefreshBackoffEnvironment _environment;
    private readonly object _gate = new();
    /// <summary>
    /// MinValue means no window is open, so the first Admit always passes.
    /// </summary>
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;
    private int _consecutiveFailures;
    private int _suppressedAttempts;
    private DateTimeOffset? _firstFailureAt;

    public RefreshBackoff(RefreshBackoffEnvironment environment) => _environment = environment;

    /// <summary>True when a refresh may run now; false counts a suppressed attempt.</summary>
    public bool Admit()
    {
        lock (_gate)
        {
            // The window closes at exactly _notBefore; an attempt at that instant is admitted.
            if (_environment.Now() >= _notBefore)
            {
                return true;
            }

            // Counted only while a window is open; RecordSuccess reports the total and then resets
            // it.
            _suppressedAttempts++;
            return false;
        }
    }

    /// <summary>Records a refresh failure and the backoff it entails.</summary>
    public RefreshBackoffRecord RecordFailure(string deviceId, int? statusCode)
    {
        lock (_gate)
        {
            DateTimeOffset now = _environment.Now();
            _consecutiveFailures++;
            // Keeps the first failure of the streak, so OutageSeconds covers the whole outage
            // rather than the last gap.
            _firstFailureAt ??= now;

            // Exponential in the consecutive-failure count, capped, then jittered downward so a
            // fleet that failed together does not retry together.
            double ceiling = BaseDelay.TotalSeconds * Math.Pow(2, Math.Min(_consecutiveFailures - 1, 16));
            // Jitter keeps between half and all of the capped ceiling. Example: the third failure
            // gives a ceiling of 5 * 2^2 = 20s, so the delay falls in [10, 20). From the seventh
            // failure on, 320s exceeds the 300s cap, giving [150, 300).
            double delay = Math.Min(MaxDelay.TotalSeconds, ceiling) * (0.5 + (0.5 * _environment.UnitRandom()));
            // Each failure replaces the window outright, so a failure measured from now may end up
            // with an earlier window than the previous one.
            _notBefore = now.AddSeconds(delay);

            return new RefreshBackoffRecord(
                Status: "engaged",
                DeviceId: deviceId,
                ConsecutiveFailures: _consecutiveFailures,
                DelaySeconds: delay,
                StatusCode: statusCode);
        }
    }

    /// <summary>
    /// Records a refresh success. Returns the record to persist when this cleared an outage,
    /// and null when there was nothing to clear.
    /// </summary>
    public RefreshBackoffRecord? RecordSuccess(string deviceId)
    {
        lock (_gate)
        {
            // Returns null when no streak is open, so a run of successes writes nothing.
            RefreshBackoffRecord? cleared = _consecutiveFailures > 0
                ? new RefreshBackoffRecord(
                    Status: "cleared",
                    DeviceId: deviceId,
                    ConsecutiveFailures: _consecutiveFailures,
                    SuppressedAttempts: _suppressedAttempts,
                    OutageSeconds: _firstFailureAt.HasValue ? (_environment.Now() - _firstFailureAt.Value).TotalSeconds : null)
                : null;

            // A full reset: the next failure starts again from BaseDelay and a fresh outage start.
            _consecutiveFailures = 0;
            _notBefore = DateTimeOffset.MinValue;
            _suppressedAttempts = 0;
            _firstFailureAt = null;
            return cleared;
        }
    }

    /// <summary>
    /// Runs one refresh attempt under the backoff discipline. <paramref name="attempt"/> reaches
    /// the network only when it flips the <see cref="RefreshAttempt"/> it is handed; a
    /// current-session reuse returns without touching it and without persisting.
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

        if (!state.Sent)
        {
            // Admission refused or session reused: nothing reached the network, so nothing is recorded.
            return result;
        }

        // A sent attempt returning null counts as a failure, the same as a throw.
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
