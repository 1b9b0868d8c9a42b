namespace SolleTor.Keeper.MR.Services;

public enum ProcessLiveness
{
    /// <summary>Liveness could not be determined.</summary>
    Unknown,
    /// <summary>Process exists and has not exited.</summary>
    Running,
    /// <summary>Process has exited.</summary>
    Exited
}
