namespace SolleTor.Keeper.Windows;

/// <summary>Repair area categories.</summary>
public enum KeeperRepairArea
{
    /// <summary>Accounts.</summary>
    Accounts,

    /// <summary>Product service.</summary>
    ProductService,

    /// <summary>Protection service.</summary>
    ProtectionService,

    /// <summary>Windows records.</summary>
    WindowsRecords,

    /// <summary>Keeper service.</summary>
    KeeperService,

    /// <summary>Baseline records.</summary>
    BaselineRecords,

    /// <summary>Security review.</summary>
    SecurityReview,
}
