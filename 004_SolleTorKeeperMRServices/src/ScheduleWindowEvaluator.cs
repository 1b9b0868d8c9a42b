using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

public static class ScheduleWindowEvaluator
{
    /// <summary>
    /// The next local moment, within the coming two days, at which the allowed windows switch the
    /// app from allowed to blocked or back, and whether it is allowed after that moment. Null when
    /// no window edge changes anything, for example when the windows cover the whole day.
    /// </summary>
    public static ScheduleBoundary? NextBoundary(IReadOnlyList<LocalTimeRange> ranges, DateTimeOffset localNow)
    {
        var edges = new List<TimeOnly>();
        foreach (var range in ranges)
        {
            if (range.TryGetBounds(out var start, out var end))
            {
                edges.Add(start);
                // An end of 24:00 is stored as the last tick of the day; its edge is midnight.
                edges.Add(end == TimeOnly.MaxValue ? TimeOnly.MinValue : end);
            }
        }

        var allowedNow = IsAllowed(ranges, localNow);
        var candidates = Enumerable.Range(0, 3)
            .SelectMany(day => edges.Select(edge => new DateTimeOffset(localNow.Date.AddDays(day) + edge.ToTimeSpan(), localNow.Offset)))
            .Where(candidate => candidate > localNow)
            .Distinct()
            .Order();
        foreach (var candidate in candidates)
        {
            if (candidate - localNow > TimeSpan.FromDays(2))
            {
                break;
            }

            var allowedAfter = IsAllowed(ranges, candidate);
            if (allowedAfter != allowedNow)
            {
                return new ScheduleBoundary(candidate, allowedAfter);
            }
        }

        return null;
    }

    private static bool IsAllowed(IReadOnlyList<LocalTimeRange> ranges, DateTimeOffset localTime)
    {
        var time = TimeOnly.FromDateTime(localTime.DateTime);
        return ranges.Any(range => range.Contains(time));
    }
}

public readonly record struct ScheduleBoundary(DateTimeOffset NextChangeLocal, bool AllowedAfterChange);
