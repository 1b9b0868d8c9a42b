using SolleTor.Keeper.Core.Beacon;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The browser-guard's independent send policy. Every call is strictly best-effort: each
/// sends one <see cref="KeeperBeacon.Send"/> call and never retries on failure, so an
/// unreachable endpoint cannot queue, back up, or block anything. The agent only counts its
/// own browser blocks inside the last 24 hours (<see cref="BlocksInLastDay"/>).
/// </summary>
public sealed class WebGuardBeacons
{
    /// <summary>
    /// Maximum sends per beacon kind and browser per UTC day; past this cap the agent stays
    /// quiet until the day rolls over.
    /// </summary>
    public const int DailyCap = 3;

    /// <summary>
    /// The block window is a rolling 24 hours, unlike the send cap, which resets on the UTC
    /// calendar date.
    /// </summary>
    private static readonly TimeSpan Day = TimeSpan.FromHours(24);

    private readonly Func<DateTimeOffset> _utcNow;
    private readonly object _gate = new();
    private readonly Dictionary<string, int> _sentToday = new(StringComparer.Ordinal);
    private readonly Queue<DateTimeOffset> _blocks = new();
    /// <summary>
    /// Starts as default(DateOnly), so the first Send resets the counters.
    /// </summary>
    private DateOnly _today;

    public WebGuardBeacons(KeeperBeacon beacon, Func<DateTimeOffset>? utcNow = null)
    {
        Beacon = beacon;
        _utcNow = utcNow ?? (static () => DateTimeOffset.UtcNow);
    }

    public KeeperBeacon Beacon { get; }

    /// <summary>First pulse after a browser's pipe connects: visibility was just armed.</summary>
    public Task<bool> ExtensionArmed(string browser, string extensionVersion)
        => Send("k-wg-on", browser, "-v" + Version(extensionVersion));

    /// <summary>Pulse when a connection returns after a pipe gap.</summary>
    public Task<bool> ExtensionRecovered(string browser, double? silentSeconds, string extensionVersion)
        => Send("k-wg-back", browser, "-g" + Gap(silentSeconds) + "-v" + Version(extensionVersion));

    /// <summary>
    /// A brand-new tab was closed before its first navigation finished: the signature of a
    /// swallowed limit/deny page. Records one of the agent's own local blocks.
    /// </summary>
    public Task<bool> UnsupervisedBlock(string browser)
    {
        lock (_gate)
        {
            _blocks.Enqueue(_utcNow());
        }
        // The block is recorded even when the send below is refused by the cap.
        return Send("k-wg-blk", browser, string.Empty);
    }

    /// <summary>Pulse when the native host is unavailable.</summary>
    public Task<bool> NativeHostUnavailable(string browser)
        => Send("k-wg-host", browser, string.Empty);

    /// <summary>Policy-surface repair notice.</summary>
    public Task<bool> PolicyRepaired(string browser)
        => Send("k-wg-pol", browser, "-rep");

    /// <summary>
    /// How many brand-new tabs were swallowed during the last 24 hours according to the
    /// agent's own records, capped at 9.
    /// </summary>
    public int BlocksInLastDay()
    {
        var cutoff = _utcNow() - Day;
        lock (_gate)
        {
            // The timestamps come from the same clock in enqueue order, so pruning from the front
            // is enough. A block exactly 24 hours old is dropped.
            while (_blocks.Count > 0 && _blocks.Peek() <= cutoff)
            {
                _blocks.Dequeue();
            }

            // The count is capped at 9, so it never needs more than one digit.
            return Math.Min(_blocks.Count, 9);
        }
    }

    /// <summary>
    /// Compact silent-window label.
    /// </summary>
    public static string Gap(double? silentSeconds)
    {
        if (silentSeconds is null)
        {
            return "q";
        }

        // Buckets are upper bounds: 45 gives "1m", 599 gives "10m", 3599 gives "1h", exactly 86400
        // gives "1d", and anything above gives "1dp".
        return silentSeconds.Value switch
        {
            < 60 => "1m",
            < 600 => "10m",
            < 3600 => "1h",
            <= 86400 => "1d",
            _ => "1dp"
        };
    }

    /// <summary>
    /// Extension version for the wire, stripped to ASCII letters, digits, '-' and '.';
    /// an empty result becomes "unknown".
    /// </summary>
    public static string Version(string? extensionVersion)
    {
        // For example, "1.2.3 beta+x" becomes "1.2.3betax".
        var clean = new string((extensionVersion ?? string.Empty).Where(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.').ToArray());
        return clean.Length > 0 ? clean : "unknown";
    }

    private Task<bool> Send(string kind, string browser, string tail)
    {
        var normalized = WebGuardLivenessStore.NormalizeBrowser(browser);
        // A browser that normalizes to empty is refused without using any quota.
        if (normalized.Length == 0)
        {
            return Task.FromResult(false);
        }

        var spec = kind + "-" + normalized;
        // The date is read outside the lock; the rollover itself happens under the lock.
        var today = DateOnly.FromDateTime(_utcNow().UtcDateTime);
        lock (_gate)
        {
            if (today != _today)
            {
                _today = today;
                _sentToday.Clear();
            }

            // The quota is keyed by kind plus browser, so each browser gets its own 3 sends per
            // kind.
            var sent = _sentToday.GetValueOrDefault(spec);
            if (sent >= DailyCap)
            {
                return Task.FromResult(false);
            }

            // The counter is charged before sending, so a failed send still uses up one of the
            // day's sends.
            _sentToday[spec] = sent + 1;
        }

        return Beacon.Send(spec + tail);
    }
}
