/*
 * Declares a clock with wall-clock and monotonic readings, plus a manual variant whose time is set
 * directly or advanced by a delta. It also declares a monitor runtime that is started, stopped and
 * driven by ticks, each tick tagged with a kind.
 */
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Monitor.Abstractions;

public interface ISolleTorClock
{
    DateTimeOffset UtcNow { get; }

    long MonotonicMilliseconds { get; }
}

public interface IManualSolleTorClock : ISolleTorClock
{
    void SetUtcNow(DateTimeOffset value);

    DateTimeOffset Advance(TimeSpan delta);
}

public enum MonitorTickKind
{
    Sweep,
    ActivityProbe,
    LiveQuotaCheck,
    UsageFlush,
    AllDue
}

public interface IMonitorRuntime
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    Task TickAsync(MonitorTick tick, CancellationToken cancellationToken);
}
