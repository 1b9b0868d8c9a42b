namespace SolleTor.Keeper.Windows;

/// <summary>
/// The machine's current time zone, shown beside the approved one in the Keeper's settings.
/// </summary>
public static class SystemTimeSafeguard
{
    public static string GetCurrentTimeZoneId() => TimeZoneInfo.Local.Id;

    public static string GetCurrentTimeZoneDisplayName() => TimeZoneInfo.Local.DisplayName;
}
