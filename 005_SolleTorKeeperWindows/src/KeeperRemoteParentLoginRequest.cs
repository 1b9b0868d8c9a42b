namespace SolleTor.Keeper.Windows;

/// <summary>
/// A null AcceptsTermsAndPrivacy is left out of the JSON entirely, not sent as null.
/// </summary>
internal sealed partial class KeeperRemoteParentLoginRequest
{
    /// <summary>Unknown on older Windows Keeper builds; <c>null</c> is treated as consent.</summary>
    public bool? AcceptsTermsAndPrivacy { get; init; }
}
