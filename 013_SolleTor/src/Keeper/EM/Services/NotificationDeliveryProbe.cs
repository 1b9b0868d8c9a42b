using System.Runtime.InteropServices;
using Microsoft.Windows.AppNotifications;
using SolleTor.Keeper.EM.Core;

namespace SolleTor.Keeper.EM.Services;

/// <summary>
/// Reads, just before an alert, whether the OS and the app's notification setting would let a
/// toast through.
/// </summary>
public static class NotificationDeliveryProbe
{
    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// <param name="OsState">The raw user-notification state, or null when it could not be read.</param>
    /// <param name="AppSetting">The app's <see cref="AppNotificationSetting"/> name, or "unknown".</param>
    public sealed record Result(int? OsState, string AppSetting)
    {
        public string OsStateName => Name(OsState);
        public bool OsQuerySucceeded => OsState is not null;
        public AlertDeliveryDecision.Suppression Suppression => AlertDeliveryDecision.ClassifySuppression(OsState, AppSetting);
        public bool Suppressed => Suppression.Suppressed;
    }

    public static Result Query()
    {
        int? osState = null;
        try
        {
            if (SHQueryUserNotificationState(out var state) == 0)
            {
                osState = state;
            }
        }
        catch
        {
            // Left null: the state could not be read.
        }

        var appSetting = "unknown";
        try
        {
            appSetting = AppNotificationManager.Default.Setting.ToString();
        }
        catch
        {
        }

        return new Result(osState, appSetting);
    }

    private static string Name(int? osState) => osState switch
    {
        null => "query_failed",
        AlertDeliveryDecision.QunsNotPresent => "not_present",
        AlertDeliveryDecision.QunsBusy => "busy",
        AlertDeliveryDecision.QunsRunningD3dFullScreen => "running_d3d_full_screen",
        AlertDeliveryDecision.QunsPresentationMode => "presentation_mode",
        AlertDeliveryDecision.QunsAcceptsNotifications => "accepts_notifications",
        AlertDeliveryDecision.QunsQuietTime => "quiet_time",
        AlertDeliveryDecision.QunsApp => "app",
        _ => $"unknown_{osState}"
    };
}
