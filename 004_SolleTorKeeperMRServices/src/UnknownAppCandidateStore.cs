using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Programs a child ran that no policy covers, kept per user so the companion can offer them for
/// approval and remote sync can report them. MonitoringOptions names no file for them, so they
/// live in memory and a restart starts the list afresh.
/// </summary>
public sealed class UnknownAppCandidateStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, PendingUnknownAppCandidate> _byKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A repeat sighting counts up and refreshes the last-seen time; a block sticks once seen.
    /// </summary>
    public void Record(
        string userSid,
        string appName,
        string? executablePath,
        string? packageName,
        string? desktopId,
        bool blocked,
        string? blockReason,
        DateTimeOffset seenAtUtc)
    {
        var normalizedApp = AppPolicy.NormalizeAppName(appName);
        if (string.IsNullOrWhiteSpace(userSid) || normalizedApp.Length == 0)
        {
            return;
        }

        var path = AppPolicy.NormalizeExecutablePath(executablePath ?? string.Empty);
        lock (_gate)
        {
            var key = BuildKey(userSid, normalizedApp, path);
            if (!_byKey.TryGetValue(key, out var candidate))
            {
                candidate = new PendingUnknownAppCandidate
                {
                    UserSid = userSid,
                    AppName = normalizedApp,
                    ExecutablePath = path,
                    FirstSeenAtUtc = seenAtUtc
                };
                _byKey[key] = candidate;
            }

            candidate.PackageName = packageName ?? candidate.PackageName;
            candidate.DesktopId = desktopId ?? candidate.DesktopId;
            candidate.LastSeenAtUtc = seenAtUtc > candidate.LastSeenAtUtc ? seenAtUtc : candidate.LastSeenAtUtc;
            candidate.SeenCount++;
            if (blocked)
            {
                candidate.Blocked = true;
                candidate.BlockReason = blockReason;
            }
        }
    }

    /// <summary>
    /// Copies, most recently seen first.
    /// </summary>
    public IReadOnlyList<PendingUnknownAppCandidate> GetPendingForUser(string userSid)
    {
        lock (_gate)
        {
            return _byKey.Values
                .Where(candidate => candidate.UserSid.Equals(userSid, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(candidate => candidate.LastSeenAtUtc)
                .Select(candidate => candidate with { })
                .ToArray();
        }
    }

    public void Remove(string userSid, string appName, string executablePath)
    {
        lock (_gate)
        {
            _byKey.Remove(BuildKey(userSid, AppPolicy.NormalizeAppName(appName), AppPolicy.NormalizeExecutablePath(executablePath ?? string.Empty)));
        }
    }

    private static string BuildKey(string userSid, string appName, string executablePath)
    {
        return $"{userSid}|{appName}|{executablePath}";
    }
}

public sealed record PendingUnknownAppCandidate
{
    public string UserSid { get; set; } = string.Empty;

    public string AppName { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public string? PackageName { get; set; }

    public string? DesktopId { get; set; }

    public DateTimeOffset FirstSeenAtUtc { get; set; }

    public DateTimeOffset LastSeenAtUtc { get; set; }

    public int SeenCount { get; set; }

    public bool Blocked { get; set; }

    public string? BlockReason { get; set; }
}
