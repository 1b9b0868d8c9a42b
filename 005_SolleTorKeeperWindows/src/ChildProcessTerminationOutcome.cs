namespace SolleTor.Keeper.Windows;

/// <summary>Outcome of a single <see cref="IGuardTargetProcess"/> termination attempt.</summary>
public enum ChildProcessTerminationOutcome
{
    /// <summary>Process tree was killed cleanly.</summary>
    Terminated,

    /// <summary>Kill succeeded but the process would not exit within the grace period.</summary>
    ExitTimeout,

    /// <summary>Kill threw; the process is still running (e.g. protected process).</summary>
    TerminateFailed,

    /// <summary>The process exited before termination was requested (race).</summary>
    AlreadyExited,
}
