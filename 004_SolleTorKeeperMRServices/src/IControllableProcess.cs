/*
 * A narrow process handle that can refresh its state, be killed with or without its process tree,
 * and be awaited up to a timeout. Its bool result reports whether the exit came in time. It must
 * be disposed after use.
 */
using System;

namespace SolleTor.Keeper.MR.Services;

internal interface IControllableProcess : IDisposable
{
    bool HasExited { get; }
    string ImageName { get; }
    void Refresh();
    void Kill(bool entireProcessTree);
    bool WaitForExit(TimeSpan timeout);
}
