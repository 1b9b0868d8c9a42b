/*
 * Try-style reads of the foreground process id and of how long the user has been idle.
 */
using System;

namespace SolleTor.Keeper.MR.Services;

public interface IUserActivityProbe
{
    bool TryGetForegroundProcessId(out int processId);

    bool TryGetIdleDuration(out TimeSpan idleDuration);
}
