#nullable enable
namespace SolleTor.Configuration.Abstractions;

using System.Collections.Generic;
using System.Linq;

/// <summary>Read-back of the managed-browser policy values.</summary>
public sealed record ManagedPolicyEntryStatus(
    ManagedPolicyEntry Entry,
    bool Present,
    bool Matches);

/// <summary>Aggregate read-back of all managed values — what the tray uses for the "What SolleTor enforces" diagnostics rows.</summary>
public sealed record ManagedBrowserPolicyStatus(IReadOnlyList<ManagedPolicyEntryStatus> Entries)
{
    /// <summary>True when every managed entry is present and matches the expected value.</summary>
    public bool AllApplied => Entries.Count > 0 && Entries.All(e => e.Matches);

    /// <summary>True when at least one managed entry is present (regardless of value match).</summary>
    public bool AnyApplied => Entries.Any(e => e.Present);

    /// <summary>How many entries currently match their expected value.</summary>
    public int MatchingCount => Entries.Count(e => e.Matches);

    /// <summary>Entries that do not match their expected value (missing, or changed by the user or an external tool).</summary>
    public IReadOnlyList<ManagedPolicyEntryStatus> Drifted => Entries.Where(e => !e.Matches).ToList();
}
