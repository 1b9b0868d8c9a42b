namespace SolleTor.Keeper.Windows;

/// <summary>Kind of detected admin → standard revert SolleTor Protection can reverse.</summary>
public enum PrivilegeEscalationRevertedActionKind
{
    /// <summary>Watched child gained local Administrators; SolleTor Protection may remove them.</summary>
    ChildAdminRemoved,

    /// <summary>A protected parent lost local Administrators; SolleTor Protection may restore.</summary>
    ProtectedAdminRestored,
}
