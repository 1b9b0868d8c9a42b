using System.Globalization;

namespace SolleTor.Keeper.MR.Services;

public static class RemoteUsageSnapshotMapper
{
    /// <summary>
    /// The usage day a moment belongs to: local times before the daily reset time count toward the
    /// previous day. An unreadable reset time means midnight.
    /// </summary>
    public static string GetUsageDate(DateTimeOffset nowUtc, string dayResetTimeLocal)
    {
        var resetTime = TimeSpan.TryParse(dayResetTimeLocal, CultureInfo.InvariantCulture, out var parsed) ? parsed : TimeSpan.Zero;
        var local = nowUtc.ToLocalTime();
        var usageDate = local.TimeOfDay < resetTime ? local.Date.AddDays(-1) : local.Date;
        return usageDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
