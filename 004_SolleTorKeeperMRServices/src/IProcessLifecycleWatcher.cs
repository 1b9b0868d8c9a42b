/*
 * Raises async events when a process starts, with its id and a string, or stops, with its id;
 * Start returns a bool and Stop takes none.
 */
using System;
using System.Threading.Tasks;

namespace SolleTor.Keeper.MR.Services;

public interface IProcessLifecycleWatcher
{
    event Func<int, string, Task>? ProcessStarted;
    event Func<int, Task>? ProcessStopped;
    bool Start();
    void Stop();
}
