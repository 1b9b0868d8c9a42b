/*
 * Returns a controllable process for an id, or null, and lists the ids of all descendants under a
 * root process id.
 */
using System.Collections.Generic;

namespace SolleTor.Keeper.MR.Services;

internal interface IProcessControl
{
    IControllableProcess? GetProcessById(int processId);
    IReadOnlyList<int> CollectDescendantProcessIds(int rootPid);
}
