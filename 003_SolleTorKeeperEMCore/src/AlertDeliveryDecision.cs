using SolleTor.Monitor.Contracts;

namespace SolleTor.Keeper.EM.Core;

/// <summary>
/// Pure policy for how an alert is conveyed: the toast, an optional switch
/// to the desktop, a chime and the popup fallback.
/// </summary>
public static class AlertDeliveryDecision {
    // OS-reported user-notification states (SHQueryUserNotificationState).
    public const int QunsNotPresent = 1;
    /// <summary>
    /// These values must stay in step with the OS codes; the suppression checks below compare
    /// against them directly.
    /// </summary>
    public const int QunsBusy = 2;
    public const int QunsRunningD3dFullScreen = 3;
    public const int QunsPresentationMode = 4;
    public const int QunsAcceptsNotifications = 5;
    public const int QunsQuietTime = 6;
    public const int QunsApp = 7;

    /// <summary>
    /// Remaining seconds at or below which a warning counts as the last chance.
    /// </summary>
    public const int DefaultLastChanceSeconds = 120;

    /// <summary>
    /// <paramref name="osState"/> is the raw user-notification code, or
    /// <c>null</c> when the state could not be read. Notifications count as
    /// suppressed when the OS holds them back (busy, fullscreen D3D,
    /// presentation mode, quiet time) or the app's notification setting is
    /// disabled.
    /// </summary>
    public static Suppression ClassifySuppression(int? osState, string appNotificationSetting) =>
        new(
            Suppressed: osState is QunsBusy or QunsRunningD3dFullScreen or QunsPresentationMode or QunsQuietTime
                        || (appNotificationSetting ?? "unknown")
                            .StartsWith("Disabled", StringComparison.Ordinal),
            FullScreenAppOwnsDisplay: osState is QunsBusy or QunsRunningD3dFullScreen or QunsPresentationMode);

    /// <summary>
    /// A device-lock countdown that is not locking yet, or a warning
    /// notification, with more than zero and at most
    /// <paramref name="lastChanceSeconds"/> seconds remaining.
    /// </summary>
    public static bool IsLastChanceWarning(KeeperEmAlert alert, int lastChanceSeconds = DefaultLastChanceSeconds) {
        // Lock commands take precedence: an alert with a pending lock is judged only by its
        // countdown, even when its kind is not "warning".
        ArgumentNullException.ThrowIfNull(alert);
        if (alert.DeviceLockCommand is { ShouldLockNow: false } lockCommand) {
            return lockCommand.RemainingSeconds > 0
                   && lockCommand.RemainingSeconds <= lastChanceSeconds;
        }

        // Kind must match "warning" exactly, case-sensitively; a warning without remaining seconds
        // is never last chance.
        if (string.Equals(alert.Kind, "warning", StringComparison.Ordinal)
            && alert.Notification?.RemainingSeconds is { } remainingSeconds) {
            return remainingSeconds > 0 && remainingSeconds <= lastChanceSeconds;
        }

        return false;
    }

    /// <summary>
    /// Only a suppressed last-chance warning while a fullscreen D3D app or a
    /// presentation holds the display.
    /// </summary>
    public static bool ShouldSwitchToDesktop(
            Suppression suppression,
            int? osState,
            bool isLastChanceWarning) {
        ArgumentNullException.ThrowIfNull(suppression);
        // Both suppression flags and the raw state are checked; Busy alone never switches, since
        // only D3D fullscreen and presentation mode qualify.
        return suppression.Suppressed
               && suppression.FullScreenAppOwnsDisplay
               && osState is QunsRunningD3dFullScreen or QunsPresentationMode
               && isLastChanceWarning;
    }

    /// <summary>
    /// Chimes only the last-chance warning.
    /// </summary>
    public static bool ShouldChime(
            KeeperEmAlert alert,
            int lastChanceSeconds = DefaultLastChanceSeconds) =>
        IsLastChanceWarning(alert, lastChanceSeconds);

    /// <summary>
    /// The popup is shown when notifications are suppressed or the toast was
    /// not raised.
    /// </summary>
    public static bool ShouldShowPopupFallback(
            Suppression suppressionAfterAnySwitch,
            string toastOutcome) {
        ArgumentNullException.ThrowIfNull(suppressionAfterAnySwitch);
        // Any outcome other than exactly "raised", including null or a not_registered string,
        // falls back to the popup.
        return suppressionAfterAnySwitch.Suppressed
               || !string.Equals(toastOutcome, "raised", StringComparison.Ordinal);
    }

    /// <summary>
    /// Outcome for a toast that could not be sent because the process is not
    /// registered, with the error type and HRESULT when an error is known.
    /// </summary>
    public static string NotRegisteredOutcome(Exception? registrationError) =>
        registrationError is null
            ? "not_registered"
            : $"not_registered:{registrationError.GetType().Name}:0x{registrationError.HResult:X8}";

    /// <param name="Suppressed">
    /// The OS or the app's notification setting held the toast back.
    /// </param>
    /// <param name="FullScreenAppOwnsDisplay">
    /// The display is busy, held by a fullscreen D3D app or in presentation mode.
    /// </param>
    public sealed record Suppression(bool Suppressed, bool FullScreenAppOwnsDisplay);
}
