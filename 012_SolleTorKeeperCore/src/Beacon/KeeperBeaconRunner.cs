using System.Text.Json;

namespace SolleTor.Keeper.Core.Beacon;

/// <summary>
/// A background service's beacon: one start event per service start and a heartbeat at a fixed
/// interval, with the bookkeeping kept in <see cref="KeeperBeaconState"/>.
/// </summary>
public sealed class KeeperBeaconRunner
{
    /// <summary>Boot times worked out from two clocks drift a little; within this they are one boot.</summary>
    private static readonly TimeSpan BootTolerance = TimeSpan.FromMinutes(2);

    private readonly KeeperBeacon _beacon;
    private readonly KeeperBeaconState _state;
    private readonly Func<string?> _heartbeat;
    private readonly Func<bool>? _isStartRecorded;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<TimeSpan> _monotonicClock;
    private readonly Func<string>? _status;

    /// <param name="isStartRecorded">True when this start was already reported elsewhere, so no start event is sent.</param>
    /// <param name="monotonicClock">Time since the machine booted.</param>
    /// <param name="status">An extra event code sent with each heartbeat.</param>
    public KeeperBeaconRunner(
        KeeperBeacon beacon,
        KeeperBeaconState state,
        Func<string?> heartbeat,
        Func<bool>? isStartRecorded = null,
        Func<DateTimeOffset>? clock = null,
        Func<TimeSpan>? monotonicClock = null,
        Func<string>? status = null)
    {
        _beacon = beacon;
        _state = state;
        _heartbeat = heartbeat;
        _isStartRecorded = isStartRecorded;
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
        _monotonicClock = monotonicClock ?? (static () => TimeSpan.FromMilliseconds(Environment.TickCount64));
        _status = status;
    }

    /// <summary>
    /// Records this start and sends its event. A state file that cannot be read or written is
    /// reported in Fault; the start is still counted from what could be read.
    /// </summary>
    public KeeperBeaconStartResult Start()
    {
        string? fault = null;
        try
        {
            _state.Load();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            fault = exception.Message;
        }

        var bootUtc = _clock() - _monotonicClock();
        var sameBoot = _state.BootUtc is { } savedBoot && (savedBoot - bootUtc).Duration() <= BootTolerance;
        // A run that never reached Stop left Running set, whether it crashed or lost power.
        var uncleanPrevious = _state.Running;
        _state.BootUtc = sameBoot ? _state.BootUtc : bootUtc;
        _state.StartsSinceBoot = sameBoot ? _state.StartsSinceBoot + 1 : 1;
        _state.Running = true;
        fault ??= TrySave();

        var shouldSend = _isStartRecorded?.Invoke() != true;
        if (shouldSend)
        {
            _ = _beacon.Send($"k-st-u{(uncleanPrevious ? 1 : 0)}-b{Math.Min(_state.StartsSinceBoot, 9)}");
        }

        return new KeeperBeaconStartResult(uncleanPrevious, _state.StartsSinceBoot, shouldSend, fault);
    }

    /// <summary>
    /// Wakes every <paramref name="checkEvery"/> and sends the heartbeat once
    /// <paramref name="heartbeatEvery"/> has passed since the last one, across restarts too. Ends
    /// when the token is cancelled.
    /// </summary>
    public async Task RunHeartbeatsAsync(TimeSpan checkEvery, TimeSpan heartbeatEvery, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var now = _clock();
            // A last heartbeat in the future means the clock was set back; it does not hold the next one off.
            if (_state.LastHeartbeatUtc is not { } last || now - last >= heartbeatEvery || last > now)
            {
                // The slot is used up even when the send fails, so an unreachable server is not
                // asked again every check.
                _state.LastHeartbeatUtc = now;
                TrySave();
                await SendHeartbeatAsync().ConfigureAwait(false);
            }

            try
            {
                await Task.Delay(checkEvery, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Marks a clean stop, so the next start does not count this run as unclean.</summary>
    public void Stop()
    {
        _state.Running = false;
        TrySave();
    }

    private async Task SendHeartbeatAsync()
    {
        string?[] codes;
        try
        {
            codes = [_heartbeat(), _status?.Invoke()];
        }
        catch (Exception)
        {
            // A probe that throws skips this heartbeat rather than stopping the service.
            return;
        }

        var present = codes.Where(code => !string.IsNullOrWhiteSpace(code)).Select(code => code!).ToArray();
        await _beacon.Send(present).ConfigureAwait(false);
    }

    private string? TrySave()
    {
        try
        {
            _state.Save();
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return exception.Message;
        }
    }
}

/// <summary>What <see cref="KeeperBeaconRunner.Start"/> recorded.</summary>
public sealed record KeeperBeaconStartResult(bool UncleanPrevious, int StartsSinceBoot, bool ShouldSend, string? Fault);
