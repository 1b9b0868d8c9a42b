using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using SolleTor.Keeper.EM.Core;

namespace SolleTor.Keeper.EM.Services;

/// <summary>
/// The OS toast: the first surface for every alert and the only answer to a time request asked
/// from the tray. The app registers with the notification platform on the first toast.
/// </summary>
public static class LockScreenToast
{
    private static readonly object Gate = new();
    private static bool _registered;
    private static Exception? _registrationError;

    /// <summary>
    /// Returns "raised" when the toast was handed to the OS, a not_registered outcome when the
    /// app could not register, else "failed" with the error type and HRESULT.
    /// </summary>
    public static string Show(string title, string message)
    {
        if (!EnsureRegistered())
        {
            return AlertDeliveryDecision.NotRegisteredOutcome(_registrationError);
        }

        try
        {
            var notification = new AppNotificationBuilder()
                .AddText(title)
                .AddText(message)
                .BuildNotification();
            AppNotificationManager.Default.Show(notification);
            // The OS gives the toast an id only once it has accepted it.
            return notification.Id != 0 ? "raised" : "not_raised";
        }
        catch (Exception ex)
        {
            return $"failed:{ex.GetType().Name}:0x{ex.HResult:X8}";
        }
    }

    public static void Unregister()
    {
        lock (Gate)
        {
            if (!_registered)
            {
                return;
            }

            _registered = false;
            try
            {
                AppNotificationManager.Default.Unregister();
            }
            catch
            {
                // The process is exiting; a failed unregister changes nothing for the child.
            }
        }
    }

    private static bool EnsureRegistered()
    {
        lock (Gate)
        {
            if (_registered)
            {
                return true;
            }

            try
            {
                if (!AppNotificationManager.IsSupported())
                {
                    _registrationError = null;
                    return false;
                }

                AppNotificationManager.Default.Register();
                _registered = true;
                _registrationError = null;
            }
            catch (Exception ex)
            {
                _registrationError = ex;
            }

            return _registered;
        }
    }
}
