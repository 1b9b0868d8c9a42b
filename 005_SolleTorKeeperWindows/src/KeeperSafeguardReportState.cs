using System.Text.Json.Serialization;
using SolleTor.Keeper.Core.Http;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Local state for SolleTor-owned safeguard health reports. The desired
/// state is sent on schedule until the server acknowledges it.
/// </summary>
public sealed class KeeperSafeguardReportState
{
    private const int MaxPendingEvents = 20;
    private readonly object _gate = new();
    /// <summary>
    /// Ordinal sorting keeps the order of Checks and of the joined Summary stable across reports
    /// for the same set of areas.
    /// </summary>
    private readonly SortedDictionary<string, string> _unrepaired = new(StringComparer.Ordinal);
    private readonly List<(long Sequence, KeeperRemoteStatusReport Report)> _pending = [];

    /// <summary>How often an unchanged current state is re-sent.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(15);

    /// <summary>How long a failed post waits before retrying an unchanged desired state.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);

    private bool _safeguardsEnabled = true;
    private long _sequence;
    /// <summary>
    /// -1 can never equal _sequence, which starts at 0 and only grows. The first TakeDue therefore
    /// always sees a change.
    /// </summary>
    private long _postedSequence = -1;
    private TimeSpan? _lastPostedAt;
    private TimeSpan? _retryNotBefore;

    /// <summary>
    /// This maps event kinds to the area keys used in _unrepaired and in Checks. Kinds with neither
    /// prefix return null, so they are queued as findings but never tracked as unrepaired.
    /// </summary>
    internal static string? AreaOf(string eventKind) =>
        eventKind.StartsWith("accessibility_", StringComparison.Ordinal) ? "accessibility_files"
        : eventKind.StartsWith("family_safety_service_", StringComparison.Ordinal) ? "family_safety_service"
        : null;

    /// <summary>Records a new event, or an unrepaired area's latest summary.</summary>
    public void Record(KeeperRemoteStatusReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        lock (_gate)
        {
            var area = AreaOf(report.EventKind);
            if (Is(report, "critical") && area is not null)
            {
                // A repeat critical with the same summary does not bump the sequence, so it cannot
                // mark the area state as changed. The event still bumps it below when it is
                // queued.
                if (!_unrepaired.TryGetValue(area, out var current) || current != report.Summary)
                {
                    _unrepaired[area] = report.Summary;
                    _sequence++;
                }
            }
            else if ((Is(report, "healthy") || Is(report, "repaired")) && area is not null
                && _unrepaired.Remove(area))
            {
                _sequence++;
            }

            // Healthy reports only clear an area and are never queued. Repaired and critical
            // reports are queued as findings even when they also changed an area.
            if (!Is(report, "healthy"))
            {
                // The queue holds at most 20 unsent events, and the oldest is dropped first. For
                // example, 25 non-healthy events between posts leave events 6 through 25.
                if (_pending.Count == MaxPendingEvents)
                {
                    _pending.RemoveAt(0);
                }
                // Sequence numbers are shared with state changes, so an event's number is always
                // newer than every change recorded before it. MarkPosted relies on this to drop
                // only events that the accepted report already carried.
                _pending.Add((++_sequence, report));
            }
        }
    }

    /// <summary>Records whether safeguards themselves are enabled.</summary>
    public void SetSafeguardsEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (_safeguardsEnabled != enabled)
            {
                _safeguardsEnabled = enabled;
                _sequence++;
            }
        }
    }

    /// <summary>Builds a due report, or <see langword="null"/> when none is needed.</summary>
    public KeeperSafeguardReport? TakeDue(TimeSpan now, bool childActive = true)
    {
        lock (_gate)
        {
            // A failed post blocks every report, changed or not, until the retry time has passed.
            // MarkPosted clears this block.
            if (_retryNotBefore is { } retryAt && now < retryAt)
            {
                return null;
            }
            var changed = _sequence != _postedSequence;
            // The first call always counts as due, because nothing has been posted yet. After
            // that, heartbeats only fire while the child is active. Unsent changes are sent
            // regardless of activity.
            var heartbeatDue = _lastPostedAt is not { } last || childActive && now - last >= HeartbeatInterval;
            if (!changed && !heartbeatDue)
            {
                return null;
            }

            var current = _pending.Select(pending => pending.Report).ToList();
            // True while any area is still unrepaired or any pending event is critical; it forces
            // OverallHealth to "critical" ahead of the warning and healthy cases.
            var isCritical = _unrepaired.Count > 0
                || current.Any(report => Is(report, "critical"));
            var checks = new List<KeeperSafeguardCheck>
            {
                new() { Key = "safeguards_enabled", Status = _safeguardsEnabled ? "pass" : "fail" }
            };
            checks.AddRange(_unrepaired.Keys.Select(area => new KeeperSafeguardCheck
            {
                Key = area,
                Status = "fail",
            }));
            // ReportId and GeneratedAt are new on every call, including retries and heartbeats.
            // Only Sequence ties a report back to the state it describes.
            return new KeeperSafeguardReport
            {
                ReportId = $"keeper-{Guid.NewGuid():N}",
                GeneratedAt = DateTimeOffset.UtcNow.UtcDateTime
                    .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
                KeeperVersion = "windows-" + (SolleTorUserAgent.VersionOf(typeof(KeeperSafeguardReportState).Assembly) ?? "unknown"),
                ServiceStatus = _safeguardsEnabled ? "running" : "degraded",
                OverallHealth = isCritical ? "critical"
                    : current.Count > 0 || !_safeguardsEnabled ? "warning" : "healthy",
                Summary = _unrepaired.Count > 0 ? string.Join(" ", _unrepaired.Values)
                    : !_safeguardsEnabled ? "Safeguards are turned off on this PC."
                    : current.Count > 0 ? current[^1].Summary : "Safeguards are on. No problems found.",
                Checks = checks,
                Findings = current.Select(report => new KeeperSafeguardFinding
                {
                    Kind = report.EventKind,
                    Detail = report.Summary,
                    Severity = report.Severity,
                    ViolationDetected = report.ViolationDetected,
                    AffectedFiles = report.AffectedFiles,
                    Details = report.Details
                }).ToList(),
                RepairActions = current.Where(report => report.AutoRepairAttempted)
                    .Select(report => new KeeperSafeguardRepairAction
                    {
                        Kind = report.EventKind,
                        Succeeded = report.AutoRepairSucceeded
                    }).ToList(),
                DetectedStatus = new KeeperSafeguardDetectedStatus
                {
                    SafeguardsEnabled = _safeguardsEnabled,
                    UnrepairedCount = _unrepaired.Count
                },
                System = new KeeperSafeguardSystem { MachineName = Environment.MachineName },
                Sequence = _sequence
            };
        }
    }

    /// <summary>Marks a report as accepted and clears events before that sequence.</summary>
    public void MarkPosted(KeeperSafeguardReport report, TimeSpan now)
    {
        lock (_gate)
        {
            // Events with a sequence at or below the posted one were included in that report.
            // Anything recorded after TakeDue keeps a higher sequence and stays pending.
            _pending.RemoveAll(pending => pending.Sequence <= report.Sequence);
            // Any record made after TakeDue raises _sequence above this value, so the next TakeDue
            // sees a change and sends again.
            _postedSequence = report.Sequence;
            _lastPostedAt = now;
            _retryNotBefore = null;
        }
    }

    /// <summary>Schedules a retry after a failed or rejected post.</summary>
    public void MarkNotPosted(TimeSpan now)
    {
        // Calling this repeatedly pushes the retry time forward from each failure, without any
        // backoff.
        lock (_gate) { _retryNotBefore = now + RetryInterval; }
    }

    private static bool Is(KeeperRemoteStatusReport report, string severity) =>
        string.Equals(report.Severity, severity, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Complete desired Windows safeguard state, sent idempotently.</summary>
public sealed class KeeperSafeguardReport
{
    /// <summary>Local sequence proving idempotency; never sent as a marker.</summary>
    [JsonIgnore]
    public long Sequence { get; init; }
    /// <summary>Wire schema version.</summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>Generated report identifier.</summary>
    public string ReportId { get; init; } = string.Empty;
    /// <summary>Generation timestamp.</summary>
    public string GeneratedAt { get; init; } = string.Empty;
    /// <summary>Running Keeper version.</summary>
    public string KeeperVersion { get; init; } = string.Empty;
    /// <summary>Current service status.</summary>
    public string ServiceStatus { get; init; } = string.Empty;
    /// <summary>Overall health derived locally.</summary>
    public string OverallHealth { get; init; } = string.Empty;
    /// <summary>Plain English summary.</summary>
    public string Summary { get; init; } = string.Empty;
    /// <summary>Current safeguard checks.</summary>
    public IReadOnlyList<KeeperSafeguardCheck> Checks { get; init; } = [];
    /// <summary>Findings still known locally.</summary>
    public IReadOnlyList<KeeperSafeguardFinding> Findings { get; init; } = [];
    /// <summary>Repair actions taken in this report.</summary>
    public IReadOnlyList<KeeperSafeguardRepairAction> RepairActions { get; init; } = [];
    /// <summary>Locally detected status.</summary>
    public KeeperSafeguardDetectedStatus DetectedStatus { get; init; } = new();
    /// <summary>Safe system summary.</summary>
    public KeeperSafeguardSystem System { get; init; } = new();
}

/// <summary>One current safeguard check.</summary>
public sealed class KeeperSafeguardCheck
{
    public string Key { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
}

/// <summary>One current safeguard finding.</summary>
public sealed class KeeperSafeguardFinding
{
    public string Kind { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public bool ViolationDetected { get; init; }
    public IReadOnlyList<string> AffectedFiles { get; init; } = [];
    public IReadOnlyDictionary<string, string> Details { get; init; } =
        new Dictionary<string, string>();
}

/// <summary>One auto-repair action taken for a finding.</summary>
public sealed class KeeperSafeguardRepairAction
{
    public string Kind { get; init; } = string.Empty;
    public bool Succeeded { get; init; }
}

/// <summary>The last locally detected safeguard status.</summary>
public sealed class KeeperSafeguardDetectedStatus
{
    public bool SafeguardsEnabled { get; init; }
    public int UnrepairedCount { get; init; }
}

/// <summary>Safe system summary carried by safeguard reports.</summary>
public sealed class KeeperSafeguardSystem
{
    public string Platform { get; init; } = "windows";
    public string MachineName { get; init; } = string.Empty;
}
