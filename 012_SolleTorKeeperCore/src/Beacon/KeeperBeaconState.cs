using System.Text.Json;

namespace SolleTor.Keeper.Core.Beacon;

/// <summary>
/// What a service's beacon runner keeps across restarts, in one small JSON file.
/// </summary>
public sealed class KeeperBeaconState
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public KeeperBeaconState(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
    }

    public string Path { get; }

    /// <summary>When the machine last booted, as the runner worked it out.</summary>
    public DateTimeOffset? BootUtc { get; set; }

    public int StartsSinceBoot { get; set; }

    /// <summary>Set at start and cleared at a clean stop, so a set flag at the next start means a crash.</summary>
    public bool Running { get; set; }

    public DateTimeOffset? LastHeartbeatUtc { get; set; }

    /// <summary>A missing file leaves the defaults; an unreadable one throws.</summary>
    public void Load()
    {
        if (!File.Exists(Path))
        {
            return;
        }

        var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(Path), Json);
        BootUtc = saved?.BootUtc;
        StartsSinceBoot = saved?.StartsSinceBoot ?? 0;
        Running = saved?.Running ?? false;
        LastHeartbeatUtc = saved?.LastHeartbeatUtc;
    }

    public void Save()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        var temporary = Path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Saved(BootUtc, StartsSinceBoot, Running, LastHeartbeatUtc), Json));
        File.Move(temporary, Path, overwrite: true);
    }

    private sealed record Saved(DateTimeOffset? BootUtc, int StartsSinceBoot, bool Running, DateTimeOffset? LastHeartbeatUtc);
}
