namespace SolleTor.Keeper.Windows;

/// <summary>
/// The clock side of the system time safeguard: the time zone Windows runs in now, which the
/// session shows beside the parent's approved zone (CompanionConfiguration.GetApprovedTimeZoneId).
/// </summary>
public static class SystemTimeSafeguard
{
    /// <summary>The Windows time zone id, e.g. "W. Europe Standard Time" (an IANA id off Windows).</summary>
    public static string GetCurrentTimeZoneId()
    {
        // The cached zone would hide a change made while the program runs.
        TimeZoneInfo.ClearCachedData();
        return TimeZoneInfo.Local.Id;
    }

    public static string GetCurrentTimeZoneDisplayName()
    {
        TimeZoneInfo.ClearCachedData();
        return TimeZoneInfo.Local.DisplayName;
    }
}
