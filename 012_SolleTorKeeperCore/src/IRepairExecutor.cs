using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Core;

/// <summary>
/// Runs the repairs that findings suggest.
/// </summary>
public interface IRepairExecutor
{
    Task<RepairExecutionResult> ExecuteAsync(
        RepairActionDefinition action,
        IProgress<RepairExecutionProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<RepairExecutionResult> SetLocalAccountPasswordAsync(
        string userName,
        string newPassword,
        CancellationToken cancellationToken = default);
}
