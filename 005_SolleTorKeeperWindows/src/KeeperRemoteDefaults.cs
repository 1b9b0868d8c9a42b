namespace SolleTor.Keeper.Windows;

/// <summary>
/// Default API origin for Keeper.
/// </summary>
public static class KeeperRemoteDefaults
{
    /// <summary>
    /// Used when no other API origin is set; no trailing slash.
    /// </summary>
    public const string ApiBaseUrl = "https://api.solletor.com";
}
