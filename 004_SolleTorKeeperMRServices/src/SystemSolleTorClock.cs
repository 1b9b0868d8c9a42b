/*
 * Supplies wall-clock UTC and a monotonic millisecond count. The monotonic value prefers the
 * kernel interrupt time, which keeps counting through suspend. It falls back to
 * Environment.TickCount64 when that export cannot be loaded, and after the first load failure the
 * fallback is used for the rest of the process.
 */
using System.Runtime.InteropServices;
using SolleTor.Monitor.Abstractions;
namespace SolleTor.Keeper.MR.Services;

/// <summary>System UTC and suspend-inclusive uptime clock.</summary>
public sealed class SystemSolleTorClock : ISolleTorClock {
    private static volatile bool _interruptTimeUnavailable;

    /// <summary>Current coordinated universal time.</summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <summary>Milliseconds since boot, including suspend time, when the platform exposes it.</summary>
    public long MonotonicMilliseconds {
        get {
            // Interrupt time is counted in 100-nanosecond units, so 25,000,000 becomes 2,500 ms.
            if (TryQueryInterruptTime(out var interruptTime))
                return (long)(interruptTime / 10000UL);

            return Environment.TickCount64;
        }
    }

    [DllImport("kernelbase.dll", EntryPoint = "QueryInterruptTime")]
    private static extern void QueryInterruptTime(out ulong lpInterruptTime);

    private static bool TryQueryInterruptTime(out ulong value) {
        value = 0;
        if (_interruptTimeUnavailable)
            return false;

        try {
            QueryInterruptTime(out value);
            return true;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) {
            _interruptTimeUnavailable = true;
            return false;
        }
    }
}
