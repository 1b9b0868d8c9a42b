namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The WebGuard liveness watchdog's signal: is the browser native host currently alive for <c>browserId</c>?
/// </summary>
public interface IWebGuardNativeHostProbe
{
    /// <summary>
    /// Browser ids are passed through as given.
    /// </summary>
    bool IsHealthy(string browserId);
}

/// <summary>
/// Edges mark state changes only; None means no change since the last check.
/// </summary>
public enum WebGuardLivenessEdge
{
    None,
    Armed,
    Recovered,
}

public enum WebGuardLivenessStatus
{
    /// <summary>
    /// AwaitingFirstBeat lies between arming and the first heartbeat.
    /// </summary>
    NeverArmed,
    Live,
    AwaitingFirstBeat,
    Silent,
}
