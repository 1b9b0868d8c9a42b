namespace SolleTor.Keeper.Windows;

/// <summary>How SolleTor Protection treats a Windows profile.</summary>
public enum KeeperAccountRole
{
    /// <summary>Built-ins, service accounts, and unknown SIDs — never mutated.</summary>
    Ignored,

    /// <summary>The designated child account — force standard-user, kill blocked apps.</summary>
    WatchedChild,

    /// <summary>Parent / household admin accounts — observe and optional block-only.</summary>
    ProtectedParent,
}
