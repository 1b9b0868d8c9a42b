using System;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Decides whether a configured KEEPER can drop to its low-power Idle sync mode and when the periodic heartbeat is due:
/// <list type="bullet">
///   <item><description>Idle — presence <see cref="MonitoredChildPresenceState.Inactive"/>, no answer window, and no child pairing started in the last 30 min.</description></item>
///   <item><description>Heartbeat — while Idle, one heartbeat per interval (10 min default), or earlier when forced or when a failed heartbeat's retry is due.</description></item>
///   <item><description>Instant wake — a recent pairing, presence leaving Inactive, or an open answer window exits Idle on the same pass,
///   never waiting for the next heartbeat.</description></item>
/// </list>
/// </summary>
internal sealed class IdleSyncMode
{
    /// <summary>Default heartbeat interval while Idle.</summary>
    public static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromMinutes(10);

    /// <summary>Retry delay after a failed heartbeat, fixed to the interval in effect at construction.</summary>
    private readonly TimeSpan _builtInHeartbeatInterval;

    /// <summary>A child pairing started within this window keeps KEEPER out of Idle mode.</summary>
    public static readonly TimeSpan PairingWindow = TimeSpan.FromMinutes(30);

    private DateTimeOffset? _retryUtc;
    private bool _idle;
    private DateTimeOffset _lastHeartbeatUtc;

    public IdleSyncMode(TimeSpan? heartbeatInterval = null)
    {
        HeartbeatInterval = heartbeatInterval ?? DefaultHeartbeatInterval;
        _builtInHeartbeatInterval = HeartbeatInterval;
    }

    /// <summary>Configured heartbeat interval while Idle.</summary>
    public TimeSpan HeartbeatInterval { get; set; }

    /// <summary>
    /// Evaluates one loop pass, reporting whether KEEPER is Idle, whether it just entered or left Idle, and whether a heartbeat is due.
    /// </summary>
    /// <param name="presence">Current presence of the monitored child.</param>
    /// <param name="enrolledAtUtc">Time the pairing started, null when missing.</param>
    /// <param name="forced">A heartbeat is due regardless of the interval.</param>
    public Tick Next(
        DateTimeOffset nowUtc,
        MonitoredChildPresenceState presence,
        DateTimeOffset? enrolledAtUtc,
        bool answerWindowOpen,
        bool forced)
    {
        // A pairing started exactly 30 minutes ago no longer blocks Idle. A future enrollment time
        // gives a negative age and keeps KEEPER out of Idle.
        var idle = presence == MonitoredChildPresenceState.Inactive
                   && !answerWindowOpen
                   && !(enrolledAtUtc is { } enrolled && nowUtc - enrolled < PairingWindow);

        var becameIdle = idle && !_idle;
        var becameActive = !idle && _idle;
        // The previous pass's state is stored before returning, so BecameIdle and BecameActive are
        // each true for only one pass per transition.
        _idle = idle;

        if (!idle)
        {
            // Leaving Idle keeps any pending retry time, but the next entry into Idle clears it.
            return new Tick(Idle: false, BecameIdle: false, BecameActive: becameActive, HeartbeatDue: false);
        }

        if (becameIdle)
        {
            // Start the heartbeat interval when Idle is entered.
            _lastHeartbeatUtc = nowUtc;
            _retryUtc = null;
        }

        // For example, with a 10-minute interval, entering Idle at 12:00 makes a heartbeat due at
        // 12:10. If that one fails at 12:10, the retry is due at 12:20. A forced heartbeat fires
        // even on the pass that enters Idle.
        var heartbeatDue = forced || nowUtc - _lastHeartbeatUtc >= HeartbeatInterval || _retryUtc is { } retry && nowUtc >= retry;
        if (heartbeatDue)
        {
            // Any heartbeat clears the pending retry and restarts the interval from now.
            _lastHeartbeatUtc = nowUtc;
            _retryUtc = null;
        }

        return new Tick(Idle: true, BecameIdle: becameIdle, BecameActive: false, HeartbeatDue: heartbeatDue);
    }

    /// <summary>The heartbeat call failed. Retry once the built-in interval has passed.</summary>
    public void HeartbeatFailed(DateTimeOffset attemptUtc) => _retryUtc = attemptUtc + _builtInHeartbeatInterval;

    internal readonly record struct Tick(bool Idle, bool BecameIdle, bool BecameActive, bool HeartbeatDue);
}
