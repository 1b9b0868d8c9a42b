/*
 * Opens Windows Settings pages through ms-settings URIs and reports whether the launch succeeded.
 * Each public method passes its fixed URI to one shared launcher helper.
 */
using System;
using System.Threading.Tasks;
using Windows.System;

namespace SolleTor.Keeper.App.Services;

public static class WindowsSettingsLauncher
{
    private static readonly Uri FamilySettingsUri = new("ms-settings:family-group");
    private static readonly Uri NotificationsSettingsUri = new("ms-settings:notifications");
    private static readonly Uri OtherUsersSettingsUri = new("ms-settings:otherusers");

    public static Task<bool> OpenFamilySettingsAsync() => LaunchAsync(FamilySettingsUri);

    public static Task<bool> OpenNotificationsSettingsAsync() => LaunchAsync(NotificationsSettingsUri);

    public static Task<bool> OpenOtherUsersSettingsAsync() => LaunchAsync(OtherUsersSettingsUri);

    /// <summary>
    /// Any exception from the launch becomes false, so callers only ever see true or false.
    /// </summary>
    private static async Task<bool> LaunchAsync(Uri uri)
    {
        try
        {
            return await Launcher.LaunchUriAsync(uri);
        }
        catch
        {
            return false;
        }
    }
}
