namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The gate's answer for one signal: what to do, how long is still to wait, and when the grace ends
/// (default when no grace applies).
/// </summary>
public readonly record struct SoftTerminationEvaluation(
    SoftTerminationDecision Decision,
    TimeSpan Remaining,
    DateTimeOffset DeadlineUtc);
