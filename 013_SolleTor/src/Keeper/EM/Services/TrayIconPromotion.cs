using Microsoft.Win32;

namespace SolleTor.Keeper.EM.Services;

/// <summary>
/// Moves the tray icon out of the overflow onto the taskbar. The shell keeps one key per tray
/// icon under HKCU\Control Panel\NotifyIconSettings, naming the executable; it writes the key
/// some time after the icon is created, so a caller retries until it is there.
/// </summary>
public static class TrayIconPromotion
{
    private const string SettingsKeyPath = @"Control Panel\NotifyIconSettings";

    /// <summary>
    /// True once this executable's icon is marked promoted; false while the shell has no key for
    /// it yet.
    /// </summary>
    public static bool TryPromote()
    {
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executablePath))
        {
            return false;
        }

        try
        {
            using var settings = Registry.CurrentUser.OpenSubKey(SettingsKeyPath);
            if (settings is null)
            {
                return false;
            }

            var promoted = false;
            foreach (var name in settings.GetSubKeyNames())
            {
                using var icon = settings.OpenSubKey(name, writable: true);
                if (icon?.GetValue("ExecutablePath") is string path
                    && string.Equals(path, executablePath, StringComparison.OrdinalIgnoreCase))
                {
                    icon.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                    promoted = true;
                }
            }

            return promoted;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }
}
