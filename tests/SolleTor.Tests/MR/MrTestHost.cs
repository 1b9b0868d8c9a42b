using Microsoft.Extensions.Options;
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Tests.MR;

/// <summary>Monitoring options whose data root is a fresh temporary folder.</summary>
internal static class MrTestHost
{
    public static IOptions<MonitoringOptions> Options(Action<MonitoringOptions>? configure = null)
    {
        var options = new MonitoringOptions { DataRootPath = Directory.CreateTempSubdirectory("mr").FullName };
        configure?.Invoke(options);
        return Microsoft.Extensions.Options.Options.Create(options);
    }
}

/// <summary>A wall clock and a monotonic clock the test sets by hand.</summary>
internal sealed class ManualClock(DateTimeOffset utcNow, long monotonicMilliseconds = 0) : ISolleTorClock
{
    public DateTimeOffset UtcNow { get; set; } = utcNow;

    public long MonotonicMilliseconds { get; set; } = monotonicMilliseconds;

    public void Advance(TimeSpan elapsed)
    {
        UtcNow += elapsed;
        MonotonicMilliseconds += (long)elapsed.TotalMilliseconds;
    }
}
