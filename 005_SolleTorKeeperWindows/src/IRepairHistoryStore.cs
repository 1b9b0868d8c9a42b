namespace SolleTor.Keeper.Windows;

/// <summary>
/// Local history of keeper-owned repair outcomes.
/// </summary>
public interface IRepairHistoryStore
{
    /// <summary>
    /// Returns the stored repair outcomes.
    /// </summary>
    IReadOnlyList<SolleTor.Keeper.Contracts.RepairExecutionResult> Load();

    /// <summary>
    /// Replaces the stored history with the list given.
    /// </summary>
    Task SaveAsync(
        IReadOnlyList<SolleTor.Keeper.Contracts.RepairExecutionResult> repairHistory,
        CancellationToken cancellationToken = default);
}
