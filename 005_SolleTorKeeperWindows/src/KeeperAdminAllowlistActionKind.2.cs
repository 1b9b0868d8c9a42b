namespace SolleTor.Keeper.Windows;

/// <summary>Kind of admin allowlist action.</summary>
public enum KeeperAdminAllowlistActionKind
{
    /// <summary>Demote the account.</summary>
    Demote,

    /// <summary>Restore the account.</summary>
    Restore,
}
