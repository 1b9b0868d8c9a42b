/*
 * Report shapes: one finding per check with status and optional detail, plus check/repair pairs.
 */
namespace SolleTor.Keeper.Windows;

public sealed record KeeperSafeguardFinding(string Check, string Status, string? Detail = null);

public sealed record KeeperSafeguardRepairAction(string Check, string Repair);

public sealed record KeeperSafeguardReport(IReadOnlyList<KeeperSafeguardFinding> Findings, IReadOnlyList<KeeperSafeguardRepairAction> RepairActions);
