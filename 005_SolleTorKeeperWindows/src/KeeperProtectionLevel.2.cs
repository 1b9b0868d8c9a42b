namespace SolleTor.Keeper.Windows;

/// <summary>Protection level applied by the keeper.</summary>
public enum KeeperProtectionLevel
{
    /// <summary>Standard protection.</summary>
    Standard,

    /// <summary>Maximum protection.</summary>
    Maximum,
}
