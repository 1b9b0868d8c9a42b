namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Outcome of one WebGuard policy reassert pass.
/// </summary>
public sealed record WebGuardPolicyReassertOutcome(
    int Expected,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Mismatched,
    int Repaired,
    bool AdminRequired,
    string? Error,
    IReadOnlyList<string>? DriftedBrowsers = null)
{
    /// <summary>True when any expected entry was missing or mismatched.</summary>
    public bool Drifted => Missing.Count > 0 || Mismatched.Count > 0;
}
