namespace SolleTor.Keeper.Windows;

/// <summary>
/// Concrete remote API base URL shown when a machine has never stored a custom base.
/// </summary>
public static class KeeperRemoteDefaults
{
    /// <summary>Remote SolleTor API base URL for release packages.</summary>
    public const string ApiBaseUrl = "https://api.solletor.example";
}
