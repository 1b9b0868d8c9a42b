using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// A display-safe Keeper repair plan row grouping related actions.
/// </summary>
public sealed class KeeperRepairPlanItem
{
    /// <summary>The stable finding identity.</summary>
    public string FindingId { get; init; } = string.Empty;

    /// <summary>The finding severity.</summary>
    public FindingSeverity Severity { get; init; }

    /// <summary>The finding category.</summary>
    public FindingCategory Category { get; init; }

    /// <summary>The display title.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>The child or parent-safe finding summary.</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Canonical areas proven to contribute to this finding.</summary>
    public IReadOnlyList<KeeperRepairArea> Areas { get; init; } = Array.Empty<KeeperRepairArea>();

    /// <summary>Repair actions valid for the finding.</summary>
    public IReadOnlyList<RepairActionDefinition> Repairs { get; init; } = Array.Empty<RepairActionDefinition>();
}
