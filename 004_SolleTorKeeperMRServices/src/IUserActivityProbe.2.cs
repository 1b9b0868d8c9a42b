/*
 * Two try-pattern queries, for the foreground process id and the idle duration, each reporting its
 * own success.
 */
namespace SolleTor.Keeper.MR.Services;

public interface IUserActivityProbe
{
    bool TryGetForegroundProcessId(out int processId);
    bool TryGetIdleDuration(out TimeSpan idleDuration);
}
