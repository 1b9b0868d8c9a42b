namespace SolleTor.Keeper.Windows;

/// <summary>
/// A null AcceptsTermsAndPrivacy is left out of the JSON entirely, not sent as null.
/// </summary>
internal sealed partial class KeeperRemoteParentLoginRequest
{
    /// <summary>Okänd på äldre Windows Keeper — <c>null</c> behandlas som samtycke.</summary>
    public bool? AcceptsTermsAndPrivacy { get; init; }
}
