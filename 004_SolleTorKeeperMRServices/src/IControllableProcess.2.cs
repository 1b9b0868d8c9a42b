namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// A handle for acting on a live process. Callers obtain one via <see cref="IProcessControl"/> rather than
/// <see cref="System.Diagnostics.Process.GetProcessById(int)"/>.
/// </summary>
internal interface IControllableProcess : IDisposable
{
    /// <summary>True once the process has exited.</summary>
    bool HasExited { get; }

    /// <summary>
    /// The image name as Windows reports it — the file name of the executable, e.g. "chrome.exe".
    /// <c>null</c> when no details are attached.
    /// </summary>
    string? ImageName { get; }

    /// <summary>Re-reads process state from the operating system.</summary>
    void Refresh();

    /// <summary>Terminates the process. When <paramref name="entireProcessTree"/> is true the whole descendant tree is terminated.</summary>
    void Kill(bool entireProcessTree);

    /// <summary>Waits for the process to exit, up to <paramref name="timeout"/>. True iff it exited in time.</summary>
    bool WaitForExit(TimeSpan timeout);
}
