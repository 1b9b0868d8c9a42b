using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Persistence for repair execution history across keeper service restarts.
/// </summary>
public interface IRepairHistoryStore
{
    /// <summary>Loads repair results from the store.</summary>
    /// <returns>The loaded repair execution results.</returns>
    IReadOnlyList<RepairExecutionResult> Load();

    /// <summary>Saves repair results to the store.</summary>
    /// <param name="repairHistory">The repair history to persist.</param>
    /// <param name="cancellationToken">Cancels file I/O.</param>
    /// <returns>A task that completes when the repair history is saved.</returns>
    Task SaveAsync(
        IReadOnlyList<RepairExecutionResult> repairHistory,
        CancellationToken cancellationToken = default);
}
