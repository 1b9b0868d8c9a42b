namespace SolleTor.Keeper.Windows;

/// <summary>
/// A cross-user hand-off recorded before setup demotes the kid's account: the parent account that
/// takes over and the kid account it replaces. It stays pending until setup completes it.
/// </summary>
public sealed class KeeperParentHandoffState
{
    public string ParentSid { get; set; } = string.Empty;
    public string ParentUserName { get; set; } = string.Empty;
    public string KidSid { get; set; } = string.Empty;
    public string KidUserName { get; set; } = string.Empty;
    public bool CreatedParentAccount { get; set; }
    public bool SetParentPassword { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset? CompletedAtUtc { get; set; }
    public bool IsPending => CompletedAtUtc is null;
}
