using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Keeps the policy engine's exported state (usage buckets, warnings, sessions) in
/// CoreSnapshotFilePath, as the engine's own JSON text.
/// </summary>
public sealed class CoreSnapshotStore
{
    public CoreSnapshotStore(IOptions<MonitoringOptions> options)
    {
        SnapshotFilePath = MonitoringPathResolver.ResolveFilePath(options.Value, options.Value.CoreSnapshotFilePath);
    }

    public string SnapshotFilePath { get; }

    /// <summary>
    /// Null when no snapshot has been saved yet.
    /// </summary>
    public async Task<string?> LoadAsync(CancellationToken cancellationToken)
    {
        return File.Exists(SnapshotFilePath)
            ? await File.ReadAllTextAsync(SnapshotFilePath, cancellationToken)
            : null;
    }

    public Task SaveAsync(string snapshotJson, CancellationToken cancellationToken)
    {
        return MonitorStateFile.WriteTextAsync(SnapshotFilePath, snapshotJson, cancellationToken);
    }
}
