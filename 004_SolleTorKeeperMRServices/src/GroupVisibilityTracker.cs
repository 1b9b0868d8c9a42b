using System.Collections.Generic;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Tracks the most recent subject-session window-state snapshots and answers whether
/// every member process of an app group is currently minimized. Stale reports expire
/// after <see cref="ReportTtl"/>, so a poller that stops reporting makes the group
/// count as visible again.
/// </summary>
public sealed class GroupVisibilityTracker
{
    private static readonly TimeSpan ReportTtl = TimeSpan.FromSeconds(30);
    private readonly Dictionary<string, SubjectWindowReport> _reportsBySubject = new(StringComparer.OrdinalIgnoreCase);

    public void RecordWindowStates(
        string subjectPlatformId,
        IEnumerable<CompanionWindowState> windowStates,
        DateTimeOffset observedUtc)
    {
        // Blank subject ids are dropped rather than stored. Ids are matched case-insensitively.
        if (string.IsNullOrWhiteSpace(subjectPlatformId))
        {
            return;
        }

        // Each report replaces the previous one for the subject. When a process has several
        // windows, the last state listed wins.
        var minimizedByProcessId = new Dictionary<int, bool>();
        foreach (var windowState in windowStates)
        {
            minimizedByProcessId[windowState.ProcessId] = windowState.Minimized;
        }

        _reportsBySubject[subjectPlatformId] = new SubjectWindowReport(minimizedByProcessId, observedUtc);
    }

    public bool IsGroupVisible(
        string subjectPlatformId,
        IReadOnlyCollection<int> memberProcessIds,
        DateTimeOffset nowUtc)
    {
        // No members means nothing can be minimized, so the group counts as visible.
        if (memberProcessIds.Count == 0)
        {
            return true;
        }

        // A missing or expired report counts as visible; a report exactly 30 seconds old still
        // applies.
        if (!_reportsBySubject.TryGetValue(subjectPlatformId, out var report) ||
            nowUtc - report.ReportedAtUtc > ReportTtl)
        {
            return true;
        }

        foreach (var processId in memberProcessIds)
        {
            // A member process absent from the latest report counts as visible, so one unreported
            // window keeps the whole group visible.
            if (!report.MinimizedByProcessId.TryGetValue(processId, out var minimized) || !minimized)
            {
                return true;
            }
        }

        return false;
    }

    private sealed record SubjectWindowReport(
        IReadOnlyDictionary<int, bool> MinimizedByProcessId,
        DateTimeOffset ReportedAtUtc);
}
