using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Holds the latest date the remote service reported, stamped with the local monotonic time it
/// arrived at, so the clock can project it forward without trusting the wall clock.
/// </summary>
public sealed class ServerTimeObserver : IServerTimeSource
{
    private readonly ISolleTorClock _clock;
    private volatile ServerTimeObservation? _latest;

    public ServerTimeObserver(ISolleTorClock clock)
    {
        _clock = clock;
    }

    public ServerTimeObservation? Latest => _latest;

    public void Observe(DateTimeOffset serverDateUtc)
    {
        _latest = new ServerTimeObservation(serverDateUtc.ToUniversalTime(), _clock.MonotonicMilliseconds);
    }
}

public sealed record ServerTimeObservation(DateTimeOffset ServerDateUtc, long ReceivedMonotonicMilliseconds);
