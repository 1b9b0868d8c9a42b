namespace SolleTor.Keeper.Windows;

/// <summary>Kind of local account mutation SolleTor Protection applied (and may revert).</summary>
public enum KeeperAccountMutationKind
{
    /// <summary>SolleTor Protection created the standard user account.</summary>
    CreatedAccount,

    /// <summary>Account was added to local Administrators during repair.</summary>
    AddedToAdministrators,

    /// <summary>Account was removed from local Administrators (unknown-admin containment).</summary>
    RemovedFromAdministrators,

    /// <summary>Built-in Administrator was disabled.</summary>
    DisabledBuiltInAdministrator,
}
