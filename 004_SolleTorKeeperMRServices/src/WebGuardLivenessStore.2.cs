using System.Text.Json;
using System.Text.Json.Serialization;
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// One persisted (user, browser) pair that has proven it can beat. Kept across restarts so the
/// grace window does not forgive a missing extension: once a pair has <i>armed</i>, total silence
/// is distinguishable from "we simply never saw it". The last-beat instant is in memory only —
/// after a restart an armed pair must beat again before it is proven <i>Live</i>.
/// </summary>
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

/// <summary>
/// Tracks which (user SID, browser) pairs the keeper has seen heartbeat, so <c>WebGuardSupervisor</c>
/// can tell a genuinely extension-less login from one with no extension yet.
///
/// The two are deliberately distinct; only arming is persisted:
/// <list type="number">
///   <item><term>≥1 beat</term><description><i>armed</i> — the extension is proven installed;
///   its silence is a violation and the enforcer may block.</description></item>
///   <item><term>a beat since start, latest within the grace window</term><description><i>live</i>.</description></item>
/// </list>
/// A pair is only ever armed once, so the keeper's own restart can never forgive an uninstall.
/// </summary>
public sealed class WebGuardLivenessStore
{
    /// <summary>
    /// Only the beat instants live here and are never loaded from disk, so after a restart every
    /// armed pair reads as AwaitingFirstBeat until it beats again.
    /// </summary>
    private readonly Dictionary<string, WebGuardLivenessRecord> _byKey = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _lastBeatByKey = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly string _stateFilePath;
    private readonly ISolleTorClock _clock;

    public WebGuardLivenessStore(IOptions<MonitoringOptions> options, ISolleTorClock? clock = null)
    {
        _stateFilePath = MonitoringPathResolver.ResolveFilePath(options.Value, options.Value.WebGuardLivenessStateFilePath);
        _clock = clock ?? new SystemSolleTorClock();
        LoadFromDisk();
    }

    public string StateFilePath => _stateFilePath;

    /// <summary>
    /// Record a beat. Returns <c>Armed</c> for the first ever beat of a pair and <c>Recovered</c> for
    /// the first beat after the grace window lapsed — the moments to seed supervision for an
    /// already-running browser. Never resets the arming instant.
    /// </summary>
    public async Task<WebGuardLivenessEdge> RecordBeatAsync(
        string userSid,
        string browser,
        string extensionVersion,
        DateTimeOffset receivedAtUtc,
        TimeSpan graceWindow,
        CancellationToken cancellationToken)
    {
        // A blank SID or an unknown browser yields None and records nothing, so unsupported
        // browsers can never arm.
        var sid = (userSid ?? string.Empty).Trim();
        var normalizedBrowser = NormalizeBrowser(browser);
        if (sid.Length == 0 || normalizedBrowser.Length == 0)
        {
            return WebGuardLivenessEdge.None;
        }

        var key = BuildKey(sid, normalizedBrowser);
        var version = (extensionVersion ?? string.Empty).Trim();
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            var edge = WebGuardLivenessEdge.None;
            var changed = false;

            // Only a pair absent from the dictionary arms; loaded records count as present, so a
            // restart never re-emits Armed for them.
            if (!_byKey.TryGetValue(key, out var existing))
            {
                existing = new WebGuardLivenessRecord
                {
                    UserSid = sid,
                    Browser = normalizedBrowser,
                    FirstSeenAtUtc = receivedAtUtc,
                    ExtensionVersion = version
                };
                _byKey[key] = existing;
                edge = WebGuardLivenessEdge.Armed;
                changed = true;
            }
            else if (_lastBeatByKey.TryGetValue(key, out var previousBeat) && receivedAtUtc - previousBeat > graceWindow)
            {
                // Silence exceeded the grace window, so this beat is the proof of recovery.
                edge = WebGuardLivenessEdge.Recovered;
                changed = true;
            }

            // An empty version never overwrites a known one, so a beat that omits its version
            // keeps the last reported value.
            if (version.Length > 0 && !string.Equals(existing.ExtensionVersion, version, StringComparison.Ordinal))
            {
                existing.ExtensionVersion = version;
                changed = true;
            }

            // This is set on every beat but only reaches disk when something else changed, so the
            // persisted value can trail the real last beat.
            existing.LastPersistedBeatAtUtc = receivedAtUtc;
            _lastBeatByKey[key] = receivedAtUtc;
            // Ordinary beats skip the file write; only arming, recovery or a version change
            // persist. Example: beats every 30 s within a 90 s window write once, at arming.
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

    public WebGuardLivenessStatus GetStatus(string userSid, string browser, DateTimeOffset nowUtc, TimeSpan graceWindow)
    {
        var sid = (userSid ?? string.Empty).Trim();
        var normalizedBrowser = NormalizeBrowser(browser);
        if (sid.Length == 0 || normalizedBrowser.Length == 0)
        {
            return WebGuardLivenessStatus.NeverArmed;
        }

        var key = BuildKey(sid, normalizedBrowser);
        // This takes the semaphore synchronously, so it blocks the caller while a RecordBeatAsync
        // save holds it.
        _mutex.Wait();
        try
        {
            if (!_byKey.ContainsKey(key))
            {
                return WebGuardLivenessStatus.NeverArmed;
            }

            if (!_lastBeatByKey.TryGetValue(key, out var lastBeat))
            {
                return WebGuardLivenessStatus.AwaitingFirstBeat;
            }

            // The boundary counts as live: with a 60 s window, a beat exactly 60 s old is Live and
            // 61 s is Silent.
            return nowUtc - lastBeat <= graceWindow ? WebGuardLivenessStatus.Live : WebGuardLivenessStatus.Silent;
        }
        finally
        {
            _mutex.Release();
        }
    }

    public double? SecondsSinceLastBeat(string userSid, string browser, DateTimeOffset nowUtc)
    {
        // Unlike GetStatus, blank input is not rejected early; it builds a key that no beat ever
        // stored, so the result is null.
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

    public IReadOnlyList<WebGuardLivenessRecord> GetArmedPairs()
    {
        _mutex.Wait();
        try
        {
            // Clones are returned so callers cannot change records the store still holds and
            // persists.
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

    internal static string NormalizeBrowser(string? browser)
    {
        // Only these four names are accepted; anything else normalises to empty, which every
        // caller treats as invalid.
        return (browser ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "edge" => "edge",
            "chrome" => "chrome",
            "brave" => "brave",
            "firefox" => "firefox",
            _ => string.Empty
        };
    }

    private static string BuildKey(string userSid, string browser)
    {
        return userSid + "|" + browser;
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
                .ToList()
        };
        var json = JsonSerializer.Serialize(state, SerializerOptions);
        // The random suffix keeps concurrent writers from sharing a temporary file; writing then
        // moving with overwrite replaces the state file in one step, so a reader never sees half a
        // file.
        var temporaryPath = $"{_stateFilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllTextAsync(temporaryPath, json, cancellationToken);
            File.Move(temporaryPath, _stateFilePath, overwrite: true);
        }
        finally
        {
            // Runs only when the write or the move failed, because a successful move leaves no
            // temporary file behind.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// A missing or unreadable file — including one a previous keeper left half-written — simply
    /// means nothing is armed yet: arming is re-earned on the first beat.
    /// </summary>
    private void LoadFromDisk()
    {
        if (!File.Exists(_stateFilePath))
        {
            return;
        }

        PersistedState? state;
        try
        {
            var text = File.ReadAllText(_stateFilePath);
            state = JsonSerializer.Deserialize<PersistedState>(text, SerializerOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return;
        }

        if (state?.Armed is null)
        {
            return;
        }

        foreach (var record in state.Armed)
        {
            // Invalid entries are dropped one by one, so a single bad record does not discard the
            // rest.
            if (record is null || string.IsNullOrWhiteSpace(record.UserSid) || NormalizeBrowser(record.Browser).Length == 0)
            {
                continue;
            }

            // Keys are rebuilt from trimmed and normalised values so they match the ones
            // RecordBeatAsync builds.
            _byKey[BuildKey(record.UserSid.Trim(), NormalizeBrowser(record.Browser))] = record;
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
            ExtensionVersion = record.ExtensionVersion
        };
    }

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class PersistedState
    {
        [JsonPropertyName("armed")]
        public List<WebGuardLivenessRecord> Armed { get; set; } = [];
    }
}
