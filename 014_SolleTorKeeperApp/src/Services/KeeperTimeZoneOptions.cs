/*
 * Builds labelled time zone choices from the system list and looks them up by id. Load sorts by
 * base UTC offset, then by display name ignoring case, and labels each zone with its offset, name
 * and id. The lookups compare ids ignoring case and treat a blank id as "no selection".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolleTor.Keeper.App.Models;

namespace SolleTor.Keeper.App.Services;

public static class KeeperTimeZoneOptions
{
    /// <summary>
    /// Any exception while reading system zones yields an empty list instead of failing.
    /// </summary>
    public static IReadOnlyList<KeeperTimeZoneOption> Load()
    {
        try
        {
            return TimeZoneInfo.GetSystemTimeZones()
                .OrderBy(zone => zone.BaseUtcOffset)
                .ThenBy(zone => zone.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(zone => new KeeperTimeZoneOption
                {
                    Id = zone.Id,
                    DisplayName = $"{FormatOffset(zone.BaseUtcOffset)} {zone.DisplayName} ({zone.Id})"
                })
                .ToList();
        }
        catch
        {
            return Array.Empty<KeeperTimeZoneOption>();
        }
    }

    public static string GetDisplayName(IReadOnlyList<KeeperTimeZoneOption> options, string timeZoneId)
    {
        // A blank id gives an empty label rather than a lookup.
        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            return string.Empty;
        }

        // An id that is not in the list is shown as the raw id.
        return options.FirstOrDefault(option => string.Equals(option.Id, timeZoneId, StringComparison.OrdinalIgnoreCase))?.DisplayName
               ?? timeZoneId;
    }

    public static KeeperTimeZoneOption? FindById(IReadOnlyList<KeeperTimeZoneOption> options, string timeZoneId)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            return null;
        }

        return options.FirstOrDefault(option => string.Equals(option.Id, timeZoneId, StringComparison.OrdinalIgnoreCase));
    }

    private static string FormatOffset(TimeSpan offset)
    {
        // A zero offset takes "+", giving "UTC+00:00".
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        TimeSpan absoluteOffset = offset.Duration();
        // Hours excludes whole days, so days are added back; for -3:30 the duration is 3:30 and
        // the result is "UTC-03:30".
        int totalHours = absoluteOffset.Hours + (absoluteOffset.Days * 24);

        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "UTC{0}{1:00}:{2:00}",
            sign,
            totalHours,
            absoluteOffset.Minutes);
    }
}
