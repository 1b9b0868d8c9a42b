namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The gateway for acting on a process — obtaining a <see cref="IControllableProcess"/> by pid, and
/// enumerating a process tree's pids.
/// </summary>
internal interface IProcessControl
{
    /// <summary>Resolves a process id to a controllable handle.</summary>
    IControllableProcess GetProcessById(int processId);

    /// <summary>The pids of the process tree rooted at <paramref name="rootPid"/>.</summary>
    IReadOnlyList<int> CollectDescendantProcessIds(int rootPid);
}
