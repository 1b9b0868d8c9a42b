namespace SolleTor.Keeper.MR.Services;

public interface IProcessLifecycleWatcher
{
    /// <summary>
    /// Process creation. Carries the pid and the Windows image name.
    /// </summary>
    event Func<int, string, Task>? ProcessStarted;

    /// <summary>Process stop.</summary>
    event Func<int, Task>? ProcessStopped;

    /// <summary>
    /// Start reports whether watching began; events are raised only after a successful start.
    /// </summary>
    bool Start();
    void Stop();
}
