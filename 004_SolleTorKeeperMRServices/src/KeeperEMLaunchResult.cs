/*
 * Describes the outcome of trying to launch a process: a fresh start with its id, an
 * already-running case with the ids found, or a failure with a message. The three factory methods
 * each set the flags so that only one of these cases applies.
 */
namespace SolleTor.Keeper.MR.Services;

public sealed record KeeperEMLaunchResult(
    bool Succeeded,
    bool Started,
    bool AlreadyRunning,
    string ExecutablePath,
    string Message,
    int? ProcessId,
    int[] RunningProcessIds)
{
    /// <summary>
    /// A process id of zero or below is treated as unknown, so ProcessId becomes null and
    /// RunningProcessIds is empty rather than holding that id.
    /// </summary>
    public static KeeperEMLaunchResult CreateStarted(string executablePath, int processId) => new(
        Succeeded: true,
        Started: true,
        AlreadyRunning: false,
        ExecutablePath: executablePath,
        Message: "started",
        ProcessId: processId <= 0 ? null : processId,
        RunningProcessIds: processId > 0 ? [processId] : []);

    public static KeeperEMLaunchResult CreateAlreadyRunning(string executablePath, int[] processIds) => new(
        Succeeded: true,
        Started: false,
        AlreadyRunning: true,
        ExecutablePath: executablePath,
        Message: "already running",
        ProcessId: null,
        RunningProcessIds: processIds);

    public static KeeperEMLaunchResult Failed(string executablePath, string message) => new(
        Succeeded: false,
        Started: false,
        AlreadyRunning: false,
        ExecutablePath: executablePath,
        Message: message,
        ProcessId: null,
        RunningProcessIds: []);
}
