/*
 * Read-only queries about processes and user sessions. It gives full or app-filtered process
 * snapshots, and per-process owner SID, executable path, creation time and liveness. It also gives
 * per-session lock and in-use state. Most lookups follow the Try pattern and return a bool beside
 * an out value.
 */
using System.Collections.Generic;
using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

public interface IProcessInspector
{
    IReadOnlyList<ProcessSnapshot> CollectProcesses();

    IReadOnlyList<ProcessSnapshot> CollectMatchingProcesses(IEnumerable<string> monitoredApps);

    bool TryGetProcessSnapshot(int processId, out ProcessSnapshot snapshot);

    bool TryGetOwnerSid(int processId, out string? sid);

    bool TryGetExecutablePath(int processId, out string? executablePath);

    bool TryGetCreationUtc(int processId, out System.DateTimeOffset creationUtc);

    /// <summary>
    /// Maps a user SID to a session id, which is the input that the session-lock, session-in-use
    /// and executable-to-process-id queries below take.
    /// </summary>
    bool TryGetSessionId(string userSid, out int sessionId);

    bool TryCheckSessionLocked(int sessionId, out bool isLocked);

    bool TryCheckSessionInUse(int sessionId, out bool inUse);

    bool TryGetProcessIdsForExecutable(string executablePath, int sessionId, out IReadOnlyList<int> processIds);

    ProcessLiveness GetProcessLiveness(int processId);

}
