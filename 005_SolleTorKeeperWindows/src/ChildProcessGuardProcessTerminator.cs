/*
 * Declares a disposable process abstraction that can report exit, be killed (optionally with its
 * whole tree) and be awaited, plus the four outcomes of terminating one.
 */
using System.Runtime.Versioning;
using System.Security.Principal;

namespace SolleTor.Keeper.Windows;

internal interface IGuardTargetProcess : IDisposable
{
    bool HasExited { get; }

    void Kill(bool entireProcessTree);

    Task WaitForExitAsync();
}

public enum ChildProcessTerminationOutcome
{
    Terminated,
    ExitTimeout,
    TerminateFailed,
    AlreadyExited
}
