using System.Text.Json;

namespace SolleTor.Keeper.Core.Beacon;

/// <summary>
/// What a service's beacon runner keeps across restarts, in one small JSON file.
/// </summary>
public sealed class KeeperBeaconState
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly string _path;

    public KeeperBeaconState(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>When the machine last booted, as the runner worked it out.</summary>
    public DateTimeOffset? BootUtc { get; set; }

    public int StartsSinceBoot { get; set; }

    /// <summary>Set at start and cleared at a clean stop, so a set flag at the next start means a crash.</summary>
    public bool Running { get; set; }

    public DateTimeOffset? LastHeartbeatUtc { get; set; }

    /// <summary>A missing file leaves the defaults; an unreadable one throws.</summary>
    public void Load()
    {
        if (!File.Exists(_path))
        {
            return;
        }

        var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path), Json);
        BootUtc = saved?.BootUtc;
        StartsSinceBoot = saved?.StartsSinceBoot ?? 0;
        Running = saved?.Running ?? false;
        LastHeartbeatUtc = saved?.LastHeartbeatUtc;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Saved(BootUtc, StartsSinceBoot, Running, LastHeartbeatUtc), Json));
        File.Move(temporary, _path, overwrite: true);
    }

    private sealed record Saved(DateTimeOffset? BootUtc, int StartsSinceBoot, bool Running, DateTimeOffset? LastHeartbeatUtc);
}
