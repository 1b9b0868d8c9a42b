using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Core;

/// <summary>
/// Captures the local machine state that the diagnostic analyzer reads.
/// </summary>
public interface IMachineSnapshotProvider
{
    Task<MachineSnapshot> CaptureAsync(
        IProgress<MachineSnapshotProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The slower event-log review, run apart from the main capture.
    /// </summary>
    Task<SystemLogSnapshot> CaptureSystemLogsAsync(
        IProgress<MachineSnapshotProgress>? progress,
        CancellationToken cancellationToken = default);
}
