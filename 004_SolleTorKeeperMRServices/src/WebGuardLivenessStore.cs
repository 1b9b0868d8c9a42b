using System.Text.Json;
using System.Text.Json.Serialization;
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Persistent "armed" registry of (user SID, browser) pairs that have ever heartbeated — once a machine
/// shows a WebGuard's signature it should stay armed even across a full Keeper-service restart. Kept as
/// memory + a small JSON file written with an atomic rename: a lost file only means a pair is forgotten
/// and the next heartbeat re-arms it from scratch.
/// <para>
/// A pair is recorded on its first heartbeat. Heartbeat age alone can't prove a browser is
/// <i>closed</i>, so "absent after a valid arm" reads as <c>WebGuardLivenessStatus.Absent</c>, an
/// indeterminate signal.
/// </para>
/// </summary>
public sealed class WebGuardLivenessStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _stateFilePath;
    private readonly ISolleTorClock _clock;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly Dictionary<string, WebGuardLivenessRecord> _byKey = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _lastBeatByKey = new(StringComparer.Ordinal);

    public WebGuardLivenessStore(
        IOptions<MonitoringOptions> options,
        ISolleTorClock? clock = null)
    {
        _stateFilePath = MonitoringPathResolver.ResolveFilePath(
            options.Value,
            options.Value.WebGuardLivenessStateFilePath);
        _clock = clock ?? new SystemSolleTorClock();

        // Best-effort: a missing file is a blank (empty) registry, not an error — the same as a fresh deploy.
        LoadFromDisk();
    }

    public string StateFilePath => _stateFilePath;

    /// <summary>
    /// Records a heartbeat for <paramref name="userSid"/>/<paramref name="browser"/> and decides whether
    /// the trust edge should fire. Unknown SID/browser strings are ignored up front (fail-closed: never
    /// arm on an unknown browser, never crash on a malformed value).
    /// </summary>
    /// <param name="graceWindow">
    /// A silence strictly longer than this trips the "recovered" edge on the next heartbeat.
    /// </param>
    public async Task<WebGuardLivenessEdge> RecordBeatAsync(
        string userSid,
        string browser,
        string extensionVersion,
        DateTimeOffset receivedAtUtc,
        TimeSpan graceWindow,
        CancellationToken cancellationToken)
    {
        // Null or blank SIDs and unknown browsers return None before the lock is taken, so they
        // never create a record or touch the file.
        var sid = (userSid ?? string.Empty).Trim();
        var normalizedBrowser = NormalizeBrowser(browser);
        if (sid.Length == 0 || normalizedBrowser.Length == 0)
        {
            return WebGuardLivenessEdge.None;
        }

        var key = BuildKey(sid, normalizedBrowser);
        var version = (extensionVersion ?? string.Empty).Trim();

        // Async wait keeps heartbeat callers from blocking a thread while another beat is saving.
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var edge = WebGuardLivenessEdge.None;
            var changed = false;

            if (!_byKey.TryGetValue(key, out var record))
            {
                record = new WebGuardLivenessRecord
                {
                    UserSid = sid,
                    Browser = normalizedBrowser,
                    FirstSeenAtUtc = receivedAtUtc,
                    ExtensionVersion = version,
                };
                _byKey[key] = record;
                edge = WebGuardLivenessEdge.Armed;
                changed = true;
            }
            else if (_lastBeatByKey.TryGetValue(key, out var previousBeat)
                && receivedAtUtc - previousBeat > graceWindow)
            {
                edge = WebGuardLivenessEdge.Recovered;
                changed = true;
            }

            // An empty version never overwrites a known one.
            if (version.Length > 0
                && !string.Equals(record.ExtensionVersion, version, StringComparison.Ordinal))
            {
                record.ExtensionVersion = version;
                changed = true;
            }

            // This timestamp goes to disk only when changed is set, so the persisted value can lag
            // the newest beat by any number of unsaved heartbeats.
            record.LastPersistedBeatAtUtc = receivedAtUtc;
            _lastBeatByKey[key] = receivedAtUtc;

            // Only persist when something meaningful changed (first sighting, a gap crossing the grace
            // window or a new extension version) — not every heartbeat.
            if (changed)
            {
                await SaveAsync(cancellationToken);
            }

            return edge;
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Tri-state liveness for a pair as of <paramref name="nowUtc"/>. This is a passive read-side query,
    /// not a trust edge, so it never persists or fires an event.
    /// </summary>
    public WebGuardLivenessStatus GetStatus(
        string userSid,
        string browser,
        DateTimeOffset nowUtc,
        TimeSpan graceWindow)
    {
        var sid = (userSid ?? string.Empty).Trim();
        var normalizedBrowser = NormalizeBrowser(browser);
        if (sid.Length == 0 || normalizedBrowser.Length == 0)
        {
            return WebGuardLivenessStatus.NeverArmed;
        }

        var key = BuildKey(sid, normalizedBrowser);
        // Synchronous wait: this read blocks while a save holds the lock.
        _mutex.Wait();
        try
        {
            if (!_byKey.ContainsKey(key))
            {
                return WebGuardLivenessStatus.NeverArmed;
            }

            // Reached for pairs loaded from disk that have not beaten since the service started.
            if (!_lastBeatByKey.TryGetValue(key, out var lastBeat))
            {
                return WebGuardLivenessStatus.AwaitingFirstBeat;
            }

            // Inclusive here, matching RecordBeatAsync: a gap of exactly the window still reads
            // Armed.
            return nowUtc - lastBeat <= graceWindow
                ? WebGuardLivenessStatus.Armed
                : WebGuardLivenessStatus.Absent;
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>Seconds elapsed since this pair's most recent heartbeat, or null if none has been seen.</summary>
    public double? SecondsSinceLastBeat(string userSid, string browser, DateTimeOffset nowUtc)
    {
        // Unlike the other entry points, unknown input is not rejected; its key just never matches
        // a stored one and the result is null.
        var key = BuildKey((userSid ?? string.Empty).Trim(), NormalizeBrowser(browser));
        _mutex.Wait();
        try
        {
            return _lastBeatByKey.TryGetValue(key, out var lastBeat)
                ? Math.Max(0, (nowUtc - lastBeat).TotalSeconds)
                : null;
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Snapshot of every pair that has ever heartbeated, regardless of age. A periodic sweep must cover
    /// the *whole* armed set, not just the latest beat as it lands — otherwise a pair that arms and then
    /// goes silent forever is never re-examined once the grace window elapses.
    /// </summary>
    public IReadOnlyList<WebGuardLivenessRecord> GetArmedPairs()
    {
        _mutex.Wait();
        try
        {
            return _byKey.Values
                .OrderBy(static record => record.UserSid, StringComparer.OrdinalIgnoreCase)
                .ThenBy(static record => record.Browser, StringComparer.Ordinal)
                .Select(Clone)
                .ToArray();
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Maps a browser identity (case-insensitive, e.g. <c>"Edge"</c>) onto its protected-browser
    /// identity, or an empty string for an unknown browser.
    /// </summary>
    internal static string NormalizeBrowser(string browser)
    {
        return (browser ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "edge" => "edge",
            "chrome" => "chrome",
            "brave" => "brave",
            "firefox" => "firefox",
            _ => string.Empty,
        };
    }

    private static string BuildKey(string userSid, string browser)
    {
        return $"{userSid}|{browser}";
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_stateFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var state = new PersistedState
        {
            Armed = _byKey.Values
                .OrderBy(static record => record.UserSid, StringComparer.OrdinalIgnoreCase)
                .ThenBy(static record => record.Browser, StringComparer.Ordinal)
                .ToList(),
        };

        var json = JsonSerializer.Serialize(state, SerializerOptions);
        // A unique temp name keeps two writers from sharing a temp file; the move with overwrite
        // then replaces the state file in one step, so readers see either the old or the new JSON.
        var temporaryPath = $"{_stateFilePath}.{Guid.NewGuid():N}.tmp";

        try
        {
            await File.WriteAllTextAsync(temporaryPath, json, cancellationToken);
            File.Move(temporaryPath, _stateFilePath, overwrite: true);
        }
        finally
        {
            // Only finds a file if the write or the move failed; after a successful move the temp
            // name is gone.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private void LoadFromDisk()
    {
        if (!File.Exists(_stateFilePath))
        {
            return;
        }

        PersistedState? state;
        try
        {
            var json = File.ReadAllText(_stateFilePath);
            state = JsonSerializer.Deserialize<PersistedState>(json, SerializerOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt/unreadable file falls back to an empty registry rather than failing startup.
            return;
        }

        if (state?.Armed is null)
        {
            return;
        }

        foreach (var record in state.Armed)
        {
            // Records with no SID or an unknown browser are dropped one by one rather than
            // rejecting the whole file.
            if (record is null || string.IsNullOrWhiteSpace(record.UserSid))
            {
                continue;
            }

            var normalizedBrowser = NormalizeBrowser(record.Browser);
            if (normalizedBrowser.Length == 0)
            {
                continue;
            }

            // The stored record keeps its original Browser text; only the key uses the normalized
            // form.
            _byKey[BuildKey(record.UserSid.Trim(), normalizedBrowser)] = record;

            // Deliberately NOT reseeded into _lastBeatByKey: a reloaded pair has no current beat, so the
            // next genuine heartbeat starts it from a clean "never beat" state.
        }
    }

    private static WebGuardLivenessRecord Clone(WebGuardLivenessRecord record)
    {
        return new WebGuardLivenessRecord
        {
            UserSid = record.UserSid,
            Browser = record.Browser,
            FirstSeenAtUtc = record.FirstSeenAtUtc,
            LastPersistedBeatAtUtc = record.LastPersistedBeatAtUtc,
            ExtensionVersion = record.ExtensionVersion,
        };
    }

    private sealed class PersistedState
    {
        [JsonPropertyName("armed")]
        public List<WebGuardLivenessRecord> Armed { get; set; } = [];
    }
}

public sealed class WebGuardLivenessRecord
{
    [JsonPropertyName("user_sid")]
    public string UserSid { get; set; } = string.Empty;

    [JsonPropertyName("browser")]
    public string Browser { get; set; } = string.Empty;

    [JsonPropertyName("first_seen_at_utc")]
    public DateTimeOffset FirstSeenAtUtc { get; set; }

    [JsonPropertyName("last_persisted_beat_at_utc")]
    public DateTimeOffset? LastPersistedBeatAtUtc { get; set; }

    [JsonPropertyName("extension_version")]
    public string ExtensionVersion { get; set; } = string.Empty;
}
