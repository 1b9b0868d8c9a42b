using System.Text.Json;
using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Keeps the repair history as one JSON array, newest first, in the file KeeperWindowsOptions names
/// (state\keeper-repair-history.json under the SolleTor data root) unless another path is given.
/// </summary>
public sealed class FileRepairHistoryStore : IRepairHistoryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath;

    public FileRepairHistoryStore(string? filePath = null)
    {
        _filePath = filePath ?? new KeeperWindowsOptions().ResolveKeeperRepairHistoryPath();
    }

    /// <summary>
    /// A missing or unreadable file reads as an empty history, so the Keeper still starts.
    /// </summary>
    public IReadOnlyList<RepairExecutionResult> Load()
    {
        try
        {
            return File.Exists(_filePath)
                ? JsonSerializer.Deserialize<List<RepairExecutionResult>>(File.ReadAllText(_filePath), JsonOptions) ?? []
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    public async Task SaveAsync(
        IReadOnlyList<RepairExecutionResult> repairHistory,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        // Written beside the file and moved over it, so a reader never sees half a history.
        var temporaryPath = _filePath + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(repairHistory, JsonOptions), cancellationToken);
        File.Move(temporaryPath, _filePath, overwrite: true);
    }
}
