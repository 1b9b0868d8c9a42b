using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

public interface IProcessInspector
{
    /// <summary>
    /// Try methods return false when the lookup failed; out values are then not to be used.
    /// </summary>
    IReadOnlyList<ProcessSnapshot> CollectProcesses();
    IReadOnlyList<ProcessSnapshot> CollectMatchingProcesses(IEnumerable<string> monitoredApps);
    bool TryGetProcessSnapshot(int processId, out ProcessSnapshot snapshot);
    bool TryGetOwnerSid(int processId, out string sid);
    bool TryGetExecutablePath(int processId, out string executablePath);
    bool TryGetCreationUtc(int processId, out DateTimeOffset creationUtc);
    /// <summary>
    /// Session lookups go through the user's SID first, then the session id.
    /// </summary>
    bool TryGetSessionId(string userSid, out int sessionId);
    bool TryCheckSessionLocked(int sessionId, out bool isLocked);
    bool TryCheckSessionInUse(int sessionId, out bool inUse);

    /// <summary>
    /// Resolves the pids of the running instances of <paramref name="executablePath"/> in session
    /// <paramref name="sessionId"/>. Returns false when the inspection itself failed.
    /// </summary>
    bool TryGetProcessIdsForExecutable(string executablePath, int sessionId, out IReadOnlyList<int> processIds);
    /// <summary>
    /// Unknown means the state could not be read, which is distinct from Exited.
    /// </summary>
    ProcessLiveness GetProcessLiveness(int processId);
}
