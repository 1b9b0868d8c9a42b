using System;
using System.Threading.Tasks;

namespace SolleTor.Keeper.Windows;

/// <summary>Subset of <see cref="System.Diagnostics.Process"/> the termination helper needs — injectable.</summary>
internal interface IGuardTargetProcess : IDisposable
{
    /// <summary>Gets whether the process has exited.</summary>
    bool HasExited { get; }

    /// <summary>Kills the process (entire tree when <paramref name="entireProcessTree"/> is true).</summary>
    /// <param name="entireProcessTree">If true, kill child processes too.</param>
    void Kill(bool entireProcessTree);

    /// <summary>Waits asynchronously for the process to exit.</summary>
    /// <returns>A task that completes when the process exits.</returns>
    Task WaitForExitAsync();
}
