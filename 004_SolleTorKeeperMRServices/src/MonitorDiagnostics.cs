using System.Text;
using System.Text.Json;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The service's diagnostics log: one JSON line per event (time, event name, payload) appended to
/// DiagnosticsFilePath. A file that would grow past DiagnosticsMaxFileBytes is rotated first:
/// monitor.jsonl becomes monitor.1.jsonl, older files move up one number, and only
/// DiagnosticsRetainedFileCount rotated files are kept.
/// </summary>
public sealed class MonitorDiagnostics
{
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly bool _enabled;
    private readonly long _maxFileBytes;
    private readonly int _retainedFileCount;

    public MonitorDiagnostics(IOptions<MonitoringOptions> options)
    {
        var value = options.Value;
        _enabled = value.EnableDiagnostics;
        _maxFileBytes = value.DiagnosticsMaxFileBytes;
        _retainedFileCount = Math.Max(0, value.DiagnosticsRetainedFileCount);
        FilePath = MonitoringPathResolver.ResolveFilePath(value, value.DiagnosticsFilePath);
    }

    public string FilePath { get; }

    public async Task WriteAsync(string eventName, object payload, CancellationToken cancellationToken = default)
    {
        if (!_enabled)
        {
            return;
        }

        var line = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["timestamp_utc"] = DateTimeOffset.UtcNow,
            ["event"] = eventName,
            ["payload"] = payload
        }) + "\n";
        var bytes = Encoding.UTF8.GetBytes(line);

        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A limit of zero or less never rotates.
            var file = new FileInfo(FilePath);
            if (_maxFileBytes > 0 && file.Exists && file.Length > 0 && file.Length + bytes.Length > _maxFileBytes)
            {
                Rotate();
            }

            await using var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            await stream.WriteAsync(bytes, cancellationToken);
        }
        finally
        {
            _mutex.Release();
        }
    }

    private void Rotate()
    {
        // With no retained files the full log is simply started again.
        if (_retainedFileCount == 0)
        {
            File.Delete(FilePath);
            return;
        }

        File.Delete(RotatedPath(_retainedFileCount));
        for (var index = _retainedFileCount - 1; index >= 1; index--)
        {
            if (File.Exists(RotatedPath(index)))
            {
                File.Move(RotatedPath(index), RotatedPath(index + 1));
            }
        }

        File.Move(FilePath, RotatedPath(1));
    }

    private string RotatedPath(int index)
    {
        return Path.Combine(
            Path.GetDirectoryName(FilePath) ?? string.Empty,
            $"{Path.GetFileNameWithoutExtension(FilePath)}.{index}{Path.GetExtension(FilePath)}");
    }
}
