namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// Matches is never true when Present is false.
/// </summary>
public sealed record ManagedPolicyEntryStatus(
    ManagedPolicyEntry Entry,
    bool Present,
    bool Matches);

public sealed record ManagedBrowserPolicyStatus(
    IReadOnlyList<ManagedPolicyEntryStatus> Entries)
{
    /// <summary>Every expected entry is present and byte-matches.</summary>
    public bool AllApplied => Entries.Count > 0 && Entries.All(e => e.Matches);

    /// <summary>At least one entry has been written (the browser policy is in effect, fully or partially).</summary>
    public bool AnyApplied => Entries.Any(e => e.Present);

    /// <summary>How many entries are present and match.</summary>
    public int MatchingCount => Entries.Count(e => e.Matches);

    /// <summary>Entries that are missing or have drifted from policy.</summary>
    public IReadOnlyList<ManagedPolicyEntryStatus> Drifted => Entries.Where(e => !e.Matches).ToList();
}
