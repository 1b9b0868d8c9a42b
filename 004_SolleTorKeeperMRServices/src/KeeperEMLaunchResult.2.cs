/*
 * Represents the outcome of a launch request as an immutable record. Three factory methods each
 * set one fixed combination of the Succeeded, Started and AlreadyRunning flags, and fill the
 * process-id fields to match that outcome.
 */
namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Result of asking Keeper to launch the EM executable, or of finding it already running.
/// </summary>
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
    /// A non-positive processId is treated as unknown. For example, 0 gives a null ProcessId and an
    /// empty RunningProcessIds, while 4120 gives ProcessId 4120 and RunningProcessIds [4120].
    /// </summary>
    public static KeeperEMLaunchResult CreateStarted(string executablePath, int processId) =>
        new(
            Succeeded: true,
            Started: true,
            AlreadyRunning: false,
            ExecutablePath: executablePath,
            Message: "started",
            ProcessId: processId <= 0 ? null : processId,
            RunningProcessIds: processId > 0 ? [processId] : []);

    /// <summary>
    /// ProcessId stays null because only a list of running instances is known. The caller's array
    /// is assigned as given.
    /// </summary>
    public static KeeperEMLaunchResult CreateAlreadyRunning(string executablePath, int[] processIds) =>
        new(
            Succeeded: true,
            Started: false,
            AlreadyRunning: true,
            ExecutablePath: executablePath,
            Message: "already running",
            ProcessId: null,
            RunningProcessIds: processIds);

    /// <summary>
    /// A failure carries only the path and the caller's message, with no process ids.
    /// </summary>
    public static KeeperEMLaunchResult Failed(string executablePath, string message) =>
        new(
            Succeeded: false,
            Started: false,
            AlreadyRunning: false,
            ExecutablePath: executablePath,
            Message: message,
            ProcessId: null,
            RunningProcessIds: []);
}
