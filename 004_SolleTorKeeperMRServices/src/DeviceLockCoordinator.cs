/*
 * Decides, for each user, whether the workstation should lock now, lock after a countdown, or be
 * left alone, based on whether a device-wide or global screen-time limit is exhausted.
 * EvaluateAsync picks the most exhausted target and drives a per-user state machine in
 * CreateCommand. That state machine is keyed by accounting day and moves through LockDue,
 * AwaitingUnlock and GraceRunning. Each change bumps a generation that becomes part of the command
 * id that companions later acknowledge. A separate debug state map can override real evaluation.
 * All maps and the dirty flag are guarded by one lock. Real states are written through the
 * optional store after each evaluate or debug call.
 */
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

public sealed class DeviceLockCoordinator
{
    private readonly CompanionSubscriptionHub _subscriptionHub;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ISolleTorClock _clock;
    private readonly ILogger<DeviceLockCoordinator> _logger;
    /// <summary>
    /// Single monitor guarding every dictionary below and _stateDirty; no await happens while it is
    /// held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Real enforcement state per user SID. The comparer is case-insensitive, so SIDs differing
    /// only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, DeviceLockSubjectState> _statesByUserSid = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Demo states driven by debug actions. They are checked before real states and are never
    /// persisted.
    /// </summary>
    private readonly Dictionary<string, DeviceLockSubjectState> _debugStatesByUserSid = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last CommandId|lockFlag pair that caused a hub signal, used to suppress repeat signals for
    /// an unchanged command.
    /// </summary>
    private readonly Dictionary<string, string> _lastSignaledKeyByUserSid = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last CommandId|lockFlag|unlockCount triple written to diagnostics, so identical polls do not
    /// flood the log.
    /// </summary>
    private readonly Dictionary<string, string> _lastLoggedCommandKeyByUserSid = new(StringComparer.OrdinalIgnoreCase);
    private readonly bool _enabled;
    private readonly bool _debugCommandsEnabled;
    /// <summary>
    /// Grace lengths in seconds for the first, second, third and fourth-or-later unlock after a
    /// lock. They are clamped to zero or more in the constructor.
    /// </summary>
    private readonly int _firstUnlockGraceSeconds;
    private readonly int _secondUnlockGraceSeconds;
    private readonly int _repeatedUnlockGraceSeconds;
    private readonly int _finalUnlockGraceSeconds;
    /// <summary>
    /// Cap on UnlockCount in the real path, so every unlock past the fourth reuses the final grace.
    /// </summary>
    private const int FinalUnlockTier = 4;
    private readonly TimeSpan _dayResetTime;
    /// <summary>
    /// When null, nothing is loaded or saved and state lives only in memory.
    /// </summary>
    private readonly DeviceLockStateStore? _deviceLockStateStore;
    /// <summary>
    /// Set whenever _statesByUserSid changes. It is cleared only when a snapshot is taken for
    /// saving.
    /// </summary>
    private bool _stateDirty;

    public DeviceLockCoordinator(
        CompanionSubscriptionHub subscriptionHub,
        IOptions<MonitoringOptions> options,
        MonitorDiagnostics diagnostics,
        ISolleTorClock clock,
        ILogger<DeviceLockCoordinator> logger,
        DeviceLockStateStore? deviceLockStateStore = null)
    {
        var value = options.Value;
        _subscriptionHub = subscriptionHub;
        _enabled = value.EnableDeviceLockEnforcement;
        _debugCommandsEnabled = value.EnableCompanionDebugCommands;
        // Negative settings become 0, and a grace of 0 means the device re-locks immediately on
        // return.
        _firstUnlockGraceSeconds = Math.Max(0, value.DeviceLockFirstUnlockGraceSeconds);
        _secondUnlockGraceSeconds = Math.Max(0, value.DeviceLockSecondUnlockGraceSeconds);
        _repeatedUnlockGraceSeconds = Math.Max(0, value.DeviceLockRepeatedUnlockGraceSeconds);
        _finalUnlockGraceSeconds = Math.Max(0, value.DeviceLockFinalUnlockGraceSeconds);
        // An empty or unparsable reset time falls back to midnight.
        _dayResetTime = ParseDayResetTime(value.DayResetTimeLocal);
        _diagnostics = diagnostics;
        _clock = clock;
        _logger = logger;
        _deviceLockStateStore = deviceLockStateStore;
        // Loading at construction means state persisted before a restart resumes before the first
        // evaluation.
        LoadPersistedState();
    }

    public bool DebugCommandsEnabled => _debugCommandsEnabled;

    public async Task<CompanionDeviceLockCommand?> EvaluateAsync(
        string userSid,
        bool isSessionUnlocked,
        bool isSessionKnownLocked,
        PolicyCoreStatusSnapshot statusSnapshot,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(userSid))
        {
            return null;
        }

        try
        {
            // An active debug state takes priority: while one exists, real limits are not
            // evaluated for this user.
            if (_debugCommandsEnabled)
            {
                var debugCommand = CreateDebugPollCommand(userSid, nowUtc);
                if (debugCommand is not null)
                {
                    await WriteCommandDiagnosticsAsync("device_lock_debug_command", userSid, debugCommand, cancellationToken);
                    return debugCommand;
                }
            }

            // Even when enforcement is off, the finally block still runs, but nothing is dirty, so
            // nothing is written.
            if (!_enabled)
            {
                return null;
            }

            var target = FindExhaustedScreenTimeTarget(statusSnapshot);
            if (target is null)
            {
                // With no exhausted target the user's state is dropped. If the limit is exhausted
                // again, a new state starts at generation 1 in LockDue.
                ClearState(userSid);
                return null;
            }

            var usageDate = GetUsageDate(nowUtc);
            var command = CreateCommand(userSid, isSessionUnlocked, isSessionKnownLocked, target, usageDate, nowUtc);
            if (command is not null)
            {
                // Logging and signaling are deduplicated independently: an UnlockCount change
                // alone re-logs but does not re-signal.
                if (ShouldLogCommand(userSid, command))
                {
                    await WriteCommandDiagnosticsAsync("device_lock_command", userSid, command, cancellationToken);
                }

                if (ShouldSignalForCommand(userSid, command))
                {
                    _subscriptionHub.Signal(userSid);
                }
            }

            return command;
        }
        finally
        {
            // Runs on every exit path, including exceptions and early returns, so any state change
            // made above is saved.
            await PersistStateIfDirtyAsync(cancellationToken);
        }
    }

    private bool ShouldSignalForCommand(string userSid, CompanionDeviceLockCommand command)
    {
        // For example, "2024-xx:3:AwaitingUnlock|1". Only a new generation, a phase change or a
        // flip of the lock flag produces a new key.
        var key = $"{command.CommandId}|{(command.ShouldLockNow == true ? 1 : 0)}";

        lock (_gate)
        {
            if (_lastSignaledKeyByUserSid.TryGetValue(userSid, out var previousKey) &&
                string.Equals(previousKey, key, StringComparison.Ordinal))
            {
                return false;
            }

            // Records the key before the caller signals, so a second identical command for the
            // same user returns false.
            _lastSignaledKeyByUserSid[userSid] = key;
            return true;
        }
    }

    private bool ShouldLogCommand(string userSid, CompanionDeviceLockCommand command)
    {
        var key = $"{command.CommandId}|{(command.ShouldLockNow == true ? 1 : 0)}|{command.UnlockCount}";

        lock (_gate)
        {
            if (_lastLoggedCommandKeyByUserSid.TryGetValue(userSid, out var previousKey) &&
                string.Equals(previousKey, key, StringComparison.Ordinal))
            {
                return false;
            }

            _lastLoggedCommandKeyByUserSid[userSid] = key;
            return true;
        }
    }

    public async Task<CompanionDeviceLockCommand?> ExecuteDebugCommandAsync(
        string userSid,
        string action,
        int? remainingSeconds,
        int? unlockCount,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // Debug actions are ignored unless debug commands were enabled in options.
        if (string.IsNullOrWhiteSpace(userSid) || !_debugCommandsEnabled)
        {
            return null;
        }

        try
        {
            // Actions are matched case-insensitively after trimming. Unknown actions yield null,
            // and nothing is logged or signaled.
            var command = action.Trim().ToLowerInvariant() switch
            {
                "debug_warning" => CreateDebugWarningCommand(userSid, remainingSeconds, nowUtc),
                "debug_lock_now" => CreateDebugLockNowCommand(userSid, nowUtc),
                "debug_unlock_next" => CreateDebugUnlockCommand(userSid, unlockCount, nowUtc),
                "debug_reset" => ResetDemoState(userSid),
                _ => null
            };

            if (command is not null)
            {
                await WriteCommandDiagnosticsAsync("device_lock_debug_command", userSid, command, cancellationToken);
                // Unlike EvaluateAsync, debug commands signal every time with no dedupe, because
                // each action bumps or resets state.
                _subscriptionHub.Signal(userSid);
            }

            return command;
        }
        finally
        {
            await PersistStateIfDirtyAsync(cancellationToken);
        }
    }

    public CompanionDeviceLockCommand? AcknowledgeLock(string userSid, string? commandId, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(userSid))
        {
            return null;
        }

        lock (_gate)
        {
            // Debug state is tried first, so while a demo is active an acknowledgement never
            // touches the real state.
            if (TryAcknowledgeLock(_debugStatesByUserSid, userSid, commandId, nowUtc, out var debugCommand, "screen:device", "Device lock demo"))
            {
                return debugCommand;
            }

            // A false result here covers both an unknown user and a command id that does not match
            // the current state.
            if (TryAcknowledgeLock(_statesByUserSid, userSid, commandId, nowUtc, out var command, "screen:device", "Device time"))
            {
                return command;
            }
        }

        return null;
    }

    public void ClearDebugStateForUser(string userSid)
    {
        if (string.IsNullOrWhiteSpace(userSid))
        {
            return;
        }

        lock (_gate)
        {
            // Only the demo entry goes. Real state and dedupe keys stay, unlike ResetDemoState.
            _debugStatesByUserSid.Remove(userSid);
        }
    }

    private CompanionDeviceLockCommand? CreateCommand(
        string userSid,
        bool isSessionUnlocked,
        bool isSessionKnownLocked,
        PolicyCoreStatusTarget screenTarget,
        string usageDate,
        DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            // A missing state or a new accounting day starts fresh, because UsageDate is init-only
            // and the whole object is replaced.
            if (!_statesByUserSid.TryGetValue(userSid, out var state) ||
                !state.UsageDate.Equals(usageDate, StringComparison.Ordinal))
            {
                state = new DeviceLockSubjectState
                {
                    UsageDate = usageDate,
                    Phase = DeviceLockPhase.LockDue,
                    Generation = 1,
                    TrackingKey = screenTarget.TrackingKey,
                    DisplayName = screenTarget.DisplayName
                };
                _statesByUserSid[userSid] = state;
                _stateDirty = true;
            }
            else if (state.TrackingKey != screenTarget.TrackingKey || state.DisplayName != screenTarget.DisplayName)
            {
                state.TrackingKey = screenTarget.TrackingKey;
                state.DisplayName = screenTarget.DisplayName;
                _stateDirty = true;
            }

            // LockDue is only the initial phase: the first evaluation after exhaustion immediately
            // asks for a lock.
            if (state.Phase == DeviceLockPhase.LockDue)
            {
                state.LockAtUtc = nowUtc;
                state.Phase = DeviceLockPhase.AwaitingUnlock;
                _stateDirty = true;
                _logger.LogInformation("{DisplayName} exhausted for {UserSid}; requesting workstation lock.", screenTarget.DisplayName, userSid);
                return BuildCommand(screenTarget.TrackingKey, screenTarget.DisplayName, state, nowUtc, shouldLockNow: true);
            }

            if (state.Phase == DeviceLockPhase.AwaitingUnlock)
            {
                // A poll reporting the session as not unlocked is taken as proof that the lock
                // happened. The lock request keeps repeating until an unlock is seen afterwards.
                if (!isSessionUnlocked)
                {
                    if (!state.LockObserved)
                    {
                        state.LockObserved = true;
                        _stateDirty = true;
                    }

                    return BuildCommand(screenTarget.TrackingKey, screenTarget.DisplayName, state, nowUtc, shouldLockNow: true);
                }

                // The session is unlocked but no lock was ever seen, so the lock has not taken
                // effect yet and is requested again.
                if (!state.LockObserved)
                {
                    return BuildCommand(screenTarget.TrackingKey, screenTarget.DisplayName, state, nowUtc, shouldLockNow: true);
                }

                // Within five seconds of the lock request, an unlocked report is treated as stale,
                // so the lock is still demanded.
                if (nowUtc < state.LockAtUtc.AddSeconds(5))
                {
                    return BuildCommand(screenTarget.TrackingKey, screenTarget.DisplayName, state, nowUtc, shouldLockNow: true);
                }

                // This is a genuine return after a lock. Resetting LockObserved means the next
                // lock must be observed again before another unlock counts.
                state.LockObserved = false;
                // For example, with grace settings 300/120/60/0, the first return gets 300s, the
                // second 120s, the third 60s, and the fourth and all later ones 0s.
                state.UnlockCount = Math.Min(state.UnlockCount + 1, FinalUnlockTier);
                state.Generation++;
                var graceSeconds = GetGraceSeconds(state.UnlockCount);
                // With zero grace the phase stays AwaitingUnlock with a fresh LockAtUtc, so the
                // five-second window and the observation check apply again.
                if (graceSeconds <= 0)
                {
                    state.LockAtUtc = nowUtc;
                    state.Phase = DeviceLockPhase.AwaitingUnlock;
                    _stateDirty = true;
                    _logger.LogInformation(
                        "User {UserSid} returned after device lock; unlock count {UnlockCount} has no grace left, re-locking immediately.",
                        userSid,
                        state.UnlockCount);
                    return BuildCommand(screenTarget.TrackingKey, screenTarget.DisplayName, state, nowUtc, shouldLockNow: true);
                }

                // For example, a 300s grace at 10:00:00 UTC yields LockAtUtc 10:05:00 and a
                // countdown command showing "5m 00s".
                state.LockAtUtc = nowUtc.AddSeconds(graceSeconds);
                state.Phase = DeviceLockPhase.GraceRunning;
                _stateDirty = true;
                _logger.LogInformation(
                    "User {UserSid} returned after device lock; unlock count {UnlockCount}, next lock at {LockAtUtc}.",
                    userSid,
                    state.UnlockCount,
                    state.LockAtUtc);
                return BuildCommand(screenTarget.TrackingKey, screenTarget.DisplayName, state, nowUtc, shouldLockNow: false);
            }

            if (state.Phase == DeviceLockPhase.GraceRunning)
            {
                // A known-locked session freezes the countdown. The remainder is captured only on
                // the first such poll, so later locked polls do not shrink it.
                if (isSessionKnownLocked)
                {
                    if (state.PausedGraceRemainingSeconds is null)
                    {
                        // Rounded up, so 12.3s left pauses as 13s; a negative difference becomes
                        // 0.
                        var paused = Math.Max(0, (int)Math.Ceiling((state.LockAtUtc - nowUtc).TotalSeconds));
                        state.PausedGraceRemainingSeconds = paused;
                        _stateDirty = true;
                        _logger.LogInformation(
                            "Session locked during grace for {UserSid}; pausing grace with {RemainingSeconds}s left.",
                            userSid,
                            paused);
                        // The write is discarded rather than awaited because await is not allowed
                        // inside a lock statement.
                        _ = _diagnostics.WriteAsync(
                            "device_lock_grace_paused",
                            new { userId = userSid, remainingSeconds = paused },
                            CancellationToken.None);
                    }

                    return BuildCommand(
                        screenTarget.TrackingKey,
                        screenTarget.DisplayName,
                        state,
                        nowUtc,
                        shouldLockNow: false,
                        remainingOverride: state.PausedGraceRemainingSeconds);
                }

                if (state.PausedGraceRemainingSeconds is int pausedRemaining)
                {
                    // The session is neither known locked nor unlocked, so the countdown stays
                    // frozen at the saved remainder.
                    if (!isSessionUnlocked)
                    {
                        return BuildCommand(
                            screenTarget.TrackingKey,
                            screenTarget.DisplayName,
                            state,
                            nowUtc,
                            shouldLockNow: false,
                            remainingOverride: pausedRemaining);
                    }

                    // Resuming restarts the clock from now. The locked interval therefore does not
                    // consume grace, and the generation bump gives the companion a new command id.
                    state.LockAtUtc = nowUtc.AddSeconds(pausedRemaining);
                    state.PausedGraceRemainingSeconds = null;
                    state.Generation++;
                    _stateDirty = true;
                    _logger.LogInformation(
                        "Session unlocked for {UserSid}; resuming paused grace with {RemainingSeconds}s, next lock at {LockAtUtc}.",
                        userSid,
                        pausedRemaining,
                        state.LockAtUtc);
                    _ = _diagnostics.WriteAsync(
                        "device_lock_grace_resumed",
                        new { userId = userSid, remainingSeconds = pausedRemaining, nextLockAtUtc = state.LockAtUtc },
                        CancellationToken.None);
                    return BuildCommand(screenTarget.TrackingKey, screenTarget.DisplayName, state, nowUtc, shouldLockNow: false);
                }

                // The generation is not bumped here. The command id changes only through its phase
                // part, which is why MatchesCommandId also accepts the GraceRunning id.
                if (nowUtc >= state.LockAtUtc)
                {
                    state.Phase = DeviceLockPhase.AwaitingUnlock;
                    state.LockAtUtc = nowUtc;
                    _stateDirty = true;
                    _logger.LogInformation("Post-unlock grace expired for {UserSid}; requesting workstation lock.", userSid);
                    return BuildCommand(screenTarget.TrackingKey, screenTarget.DisplayName, state, nowUtc, shouldLockNow: true);
                }

                // The grace is still running, so the command repeats the countdown with remaining
                // time computed from LockAtUtc.
                return BuildCommand(screenTarget.TrackingKey, screenTarget.DisplayName, state, nowUtc, shouldLockNow: false);
            }
        }

        return null;
    }

    /// <summary>
    /// Advances a demo state on each poll. AwaitingUnlock is treated as already unlocked and starts
    /// the next grace, so the demo cycles lock, grace and lock without real session input.
    /// </summary>
    private CompanionDeviceLockCommand? CreateDebugPollCommand(string userSid, DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            if (!_debugStatesByUserSid.TryGetValue(userSid, out var state))
            {
                return null;
            }

            if (state.Phase == DeviceLockPhase.AwaitingUnlock)
            {
                // UnlockCount is not capped here, but GetGraceSeconds maps anything from 4 upward
                // to the final grace anyway.
                state.UnlockCount++;
                state.Generation++;
                state.LockAtUtc = nowUtc.AddSeconds(GetGraceSeconds(state.UnlockCount));
                state.Phase = DeviceLockPhase.GraceRunning;
                return BuildDebugCommand(state, nowUtc, shouldLockNow: false);
            }

            // The demo state was created but never moved into a running phase, so no command is
            // produced.
            if (state.Phase != DeviceLockPhase.GraceRunning)
            {
                return null;
            }

            if (nowUtc >= state.LockAtUtc)
            {
                state.Phase = DeviceLockPhase.AwaitingUnlock;
                return BuildDebugCommand(state, nowUtc, shouldLockNow: true);
            }

            return BuildDebugCommand(state, nowUtc, shouldLockNow: false);
        }
    }

    private CompanionDeviceLockCommand? CreateDebugWarningCommand(string userSid, int? remainingSeconds, DateTimeOffset nowUtc)
    {
        // A missing value defaults to 60 seconds, and anything below 1 is raised to 1, so the
        // warning always shows a positive countdown.
        var secondsRemaining = Math.Max(1, remainingSeconds ?? 60);
        lock (_gate)
        {
            var state = GetOrCreateDebugState(userSid, nowUtc);
            state.Generation++;
            state.UnlockCount = 0;
            state.Phase = DeviceLockPhase.GraceRunning;
            state.LockAtUtc = nowUtc.AddSeconds(secondsRemaining);
            return BuildDebugCommand(state, nowUtc, shouldLockNow: false);
        }
    }

    private CompanionDeviceLockCommand? CreateDebugLockNowCommand(string userSid, DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            var state = GetOrCreateDebugState(userSid, nowUtc);
            state.Generation++;
            state.UnlockCount = 0;
            state.Phase = DeviceLockPhase.AwaitingUnlock;
            state.LockAtUtc = nowUtc;
            return BuildDebugCommand(state, nowUtc, shouldLockNow: true);
        }
    }

    private CompanionDeviceLockCommand? CreateDebugUnlockCommand(string userSid, int? unlockCount, DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            var state = GetOrCreateDebugState(userSid, nowUtc);
            // An explicit count n sets UnlockCount to n+1; otherwise the current count is
            // incremented. Negative input is treated as 0.
            state.UnlockCount = Math.Max(0, unlockCount ?? state.UnlockCount) + 1;
            state.Generation++;
            state.Phase = DeviceLockPhase.GraceRunning;
            state.LockAtUtc = nowUtc.AddSeconds(GetGraceSeconds(state.UnlockCount));
            return BuildDebugCommand(state, nowUtc, shouldLockNow: false);
        }
    }

    private CompanionDeviceLockCommand? ResetDemoState(string userSid)
    {
        lock (_gate)
        {
            _debugStatesByUserSid.Remove(userSid);
        }

        // Clears the real state and the dedupe keys too, so the next real evaluation starts from
        // LockDue and logs and signals again.
        ClearState(userSid);
        return null;
    }

    /// <summary>
    /// Callers must hold _gate. The "debug:" prefix keeps demo command ids distinct from real ones
    /// for the same day.
    /// </summary>
    private DeviceLockSubjectState GetOrCreateDebugState(string userSid, DateTimeOffset nowUtc)
    {
        if (!_debugStatesByUserSid.TryGetValue(userSid, out var state))
        {
            state = new DeviceLockSubjectState
            {
                UsageDate = "debug:" + GetUsageDate(nowUtc),
                Phase = DeviceLockPhase.GraceRunning,
                TrackingKey = "screen:device",
                DisplayName = "Device lock demo"
            };
            _debugStatesByUserSid[userSid] = state;
        }

        return state;
    }

    /// <summary>
    /// Removing the dedupe keys means the next command for this user is always logged and signaled,
    /// even if its id repeats.
    /// </summary>
    internal void ClearState(string userSid)
    {
        lock (_gate)
        {
            if (_statesByUserSid.Remove(userSid))
            {
                _stateDirty = true;
            }
            _lastSignaledKeyByUserSid.Remove(userSid);
            _lastLoggedCommandKeyByUserSid.Remove(userSid);
        }
    }

    private CompanionDeviceLockCommand BuildDebugCommand(DeviceLockSubjectState state, DateTimeOffset nowUtc, bool shouldLockNow)
        => BuildCommand("screen:device", "Device lock demo", state, nowUtc, shouldLockNow);

    private CompanionDeviceLockCommand BuildCommand(string trackingKey, string displayName, DeviceLockSubjectState state, DateTimeOffset nowUtc, bool shouldLockNow, int? remainingOverride = null)
    {
        // Remaining time is measured against the clock's current time, not the nowUtc argument.
        var now = _clock.UtcNow;
        // A lock-now command always reports 0 remaining. An override, used while paused, takes
        // precedence over the LockAtUtc difference.
        var remainingSeconds = shouldLockNow
            ? 0
            : remainingOverride ?? Math.Max(0, (int)Math.Ceiling((state.LockAtUtc - now).TotalSeconds));

        string message;
        if (shouldLockNow)
        {
            message = "Device time is up. Locking now.";
        }
        else
        {
            message = "Device time is up. This device will lock in " + FormatDuration(remainingSeconds) + ".";
        }

        return new CompanionDeviceLockCommand
        {
            CommandId = BuildCommandId(state),
            TrackingKey = trackingKey,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Device time" : displayName,
            Message = message,
            RemainingSeconds = remainingSeconds,
            LockAtUtc = state.LockAtUtc,
            ShouldLockNow = shouldLockNow,
            UnlockCount = state.UnlockCount
        };
    }

    /// <summary>
    /// For example, "2024-xx:2:GraceRunning". The same day, generation and phase always yield the
    /// same id, which is what dedupe and acknowledgement compare against.
    /// </summary>
    private static string BuildCommandId(DeviceLockSubjectState state)
        => $"{state.UsageDate}:{state.Generation}:{state.Phase}";

    private bool TryAcknowledgeLock(
        Dictionary<string, DeviceLockSubjectState> statesByUserSid,
        string userSid,
        string? commandId,
        DateTimeOffset nowUtc,
        out CompanionDeviceLockCommand? command,
        string? fallbackTrackingKey = null,
        string? fallbackDisplayName = null)
    {
        command = null;
        if (!statesByUserSid.TryGetValue(userSid, out var state))
        {
            return false;
        }

        if (!MatchesCommandId(state, commandId))
        {
            return false;
        }

        // Acknowledging a lock forces AwaitingUnlock. Moving from another phase bumps the
        // generation, so the id reflects the transition.
        if (state.Phase != DeviceLockPhase.AwaitingUnlock)
        {
            state.Phase = DeviceLockPhase.AwaitingUnlock;
            state.Generation++;
        }

        var trackingKey = string.IsNullOrWhiteSpace(state.TrackingKey) ? fallbackTrackingKey ?? "screen:device" : state.TrackingKey;
        var displayName = string.IsNullOrWhiteSpace(state.DisplayName) ? fallbackDisplayName ?? "Device time" : state.DisplayName;

        // The reply is built as a countdown command rather than lock-now; its remaining time comes
        // from the existing LockAtUtc.
        command = BuildCommand(trackingKey, displayName, state, nowUtc, shouldLockNow: false);
        return true;
    }

    private static bool MatchesCommandId(DeviceLockSubjectState state, string? commandId)
    {
        // A missing id acknowledges whatever state is current.
        if (string.IsNullOrWhiteSpace(commandId))
        {
            return true;
        }

        if (commandId.Equals(BuildCommandId(state), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Accepts an id issued just before a GraceRunning-to-AwaitingUnlock switch made without a
        // generation bump. For example, "d:3:GraceRunning" still matches a state now at
        // "d:3:AwaitingUnlock".
        return state.Phase == DeviceLockPhase.AwaitingUnlock &&
            commandId.Equals($"{state.UsageDate}:{state.Generation}:{DeviceLockPhase.GraceRunning}", StringComparison.OrdinalIgnoreCase);
    }

    private async Task WriteCommandDiagnosticsAsync(string eventName, string userSid, CompanionDeviceLockCommand command, CancellationToken cancellationToken)
    {
        await _diagnostics.WriteAsync(
            eventName,
            new
            {
                userId = userSid,
                trackingKey = command.TrackingKey,
                commandId = command.CommandId,
                shouldLockNow = command.ShouldLockNow == true,
                remainingSeconds = command.RemainingSeconds,
                lockAtUtc = command.LockAtUtc,
                unlockCount = command.UnlockCount
            },
            cancellationToken);
    }

    /// <summary>
    /// A count of 0 or below also uses the first grace, which covers acknowledgements and debug
    /// states that never counted an unlock.
    /// </summary>
    private int GetGraceSeconds(int unlockCount) => unlockCount switch
    {
        <= 1 => _firstUnlockGraceSeconds,
        2 => _secondUnlockGraceSeconds,
        3 => _repeatedUnlockGraceSeconds,
        _ => _finalUnlockGraceSeconds
    };

    private static PolicyCoreStatusTarget? FindExhaustedScreenTimeTarget(PolicyCoreStatusSnapshot statusSnapshot)
    {
        // Chooses the exhausted target with the lowest RemainingSeconds. On a tie, a later
        // "screen:device" target replaces the current pick, so device beats global.
        PolicyCoreStatusTarget? selected = null;
        foreach (var target in statusSnapshot.Targets)
        {
            if (!IsScreenTimeTarget(target) || !IsScreenLimitExhausted(target))
            {
                continue;
            }

            if (selected is null)
            {
                selected = target;
            }
            else if (target.RemainingSeconds < selected.RemainingSeconds)
            {
                selected = target;
            }
            else if (target.RemainingSeconds == selected.RemainingSeconds &&
                target.TrackingKey.Equals("screen:device", StringComparison.OrdinalIgnoreCase))
            {
                selected = target;
            }
        }

        return selected;
    }

    private static bool IsScreenTimeTarget(PolicyCoreStatusTarget target)
        => target.TargetKind.Equals("screen_time", StringComparison.OrdinalIgnoreCase) &&
            (target.TrackingKey.Equals("screen:device", StringComparison.OrdinalIgnoreCase) ||
             target.TrackingKey.Equals("screen:global", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A zero or negative daily limit never counts as exhausted. Otherwise any one of the three
    /// signals is enough.
    /// </summary>
    private static bool IsScreenLimitExhausted(PolicyCoreStatusTarget target)
        => target.DailyLimitSeconds > 0 &&
            (target.RemainingSeconds <= 0 ||
             target.State.Equals("blocked", StringComparison.OrdinalIgnoreCase) ||
             target.ReasonCode.Equals("blocked_screen_time_exhausted", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Converts to the host's local time zone and shifts the day boundary to the reset time. With a
    /// 04:00 reset, 02:30 local counts toward the previous calendar day.
    /// </summary>
    internal string GetUsageDate(DateTimeOffset nowUtc)
    {
        var local = nowUtc.ToLocalTime();
        var accountingDate = local.TimeOfDay < _dayResetTime ? local.Date.AddDays(-1) : local.Date;
        return accountingDate.ToString("yyyy-MM-dd");
    }

    private static TimeSpan ParseDayResetTime(string? value)
    {
        return TimeSpan.TryParse(value, out var parsed) ? parsed : TimeSpan.Zero;
    }

    /// <summary>
    /// For example, 125 becomes "2m 05s" and 45 becomes "45s"; minutes are not split into hours.
    /// </summary>
    private static string FormatDuration(int totalSeconds)
    {
        var safeSeconds = Math.Max(0, totalSeconds);
        var timeSpan = TimeSpan.FromSeconds(safeSeconds);
        if (timeSpan.TotalMinutes >= 1)
        {
            var minutes = (int)timeSpan.TotalMinutes;
            return $"{minutes}m {timeSpan.Seconds:00}s";
        }

        return $"{timeSpan.Seconds}s";
    }

    private void LoadPersistedState()
    {
        if (_deviceLockStateStore is null)
        {
            return;
        }

        foreach (var persisted in _deviceLockStateStore.GetLoadedStates())
        {
            // Entries with a blank SID or an unknown phase name are skipped. If the same SID
            // appears twice, the later entry wins.
            if (string.IsNullOrWhiteSpace(persisted.UserSid) ||
                !Enum.TryParse<DeviceLockPhase>(persisted.Phase, ignoreCase: true, out var phase))
            {
                continue;
            }

            // LockObserved is not stored, so a reloaded AwaitingUnlock state must see the session
            // locked again before an unlock counts.
            _statesByUserSid[persisted.UserSid] = new DeviceLockSubjectState
            {
                UsageDate = persisted.UsageDate,
                Phase = phase,
                UnlockCount = persisted.UnlockCount,
                Generation = persisted.Generation,
                LockAtUtc = persisted.LockAtUtc,
                PausedGraceRemainingSeconds = persisted.PausedGraceRemainingSeconds,
                TrackingKey = string.IsNullOrWhiteSpace(persisted.TrackingKey) ? "screen:device" : persisted.TrackingKey,
                DisplayName = string.IsNullOrWhiteSpace(persisted.DisplayName) ? "Device time" : persisted.DisplayName
            };
        }
    }

    private async Task PersistStateIfDirtyAsync(CancellationToken cancellationToken)
    {
        if (_deviceLockStateStore is null)
        {
            return;
        }

        PersistedDeviceLockState[] statesSnapshot;
        lock (_gate)
        {
            if (!_stateDirty)
            {
                return;
            }

            // The flag is cleared before saving, so any change made during the save marks the
            // state dirty again for the next call.
            _stateDirty = false;
            // The copy is taken under the lock so the save works on a stable array while
            // evaluations continue. Debug states are not included.
            statesSnapshot = _statesByUserSid
                .Select(entry => new PersistedDeviceLockState
                {
                    UserSid = entry.Key,
                    UsageDate = entry.Value.UsageDate,
                    Phase = entry.Value.Phase.ToString(),
                    UnlockCount = entry.Value.UnlockCount,
                    Generation = entry.Value.Generation,
                    LockAtUtc = entry.Value.LockAtUtc,
                    PausedGraceRemainingSeconds = entry.Value.PausedGraceRemainingSeconds,
                    TrackingKey = entry.Value.TrackingKey,
                    DisplayName = entry.Value.DisplayName
                })
                .ToArray();
        }

        try
        {
            await _deviceLockStateStore.SaveAsync(statesSnapshot, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to persist device-lock state; in-memory state remains authoritative.");
            lock (_gate)
            {
                _stateDirty = true;
            }
        }
    }

    /// <summary>
    /// Mutable per-user record, read and changed only under _gate. Generation and Phase together
    /// with UsageDate form the command id.
    /// </summary>
    private sealed class DeviceLockSubjectState
    {
        public string UsageDate { get; init; } = string.Empty;

        public DeviceLockPhase Phase { get; set; }

        public int UnlockCount { get; set; }

        public int Generation { get; set; }

        public DateTimeOffset LockAtUtc { get; set; }

        public bool LockObserved { get; set; }

        /// <summary>
        /// Non-null only while the grace countdown is frozen by a locked session.
        /// </summary>
        public int? PausedGraceRemainingSeconds { get; set; }

        public string TrackingKey { get; set; } = "screen:device";

        public string DisplayName { get; set; } = "Device time";
    }

    /// <summary>
    /// Phase names are persisted as strings and parsed back case-insensitively, so renaming a
    /// member orphans stored entries.
    /// </summary>
    private enum DeviceLockPhase
    {
        LockDue,
        AwaitingUnlock,
        GraceRunning
    }
}
