namespace SolleTor.Keeper.Windows;

/// <summary>Per-step state for the uninstall wizard progress strip.</summary>
public enum SolleTorKeeperUninstallStepState
{
    /// <summary>Not started.</summary>
    Pending,

    /// <summary>In progress.</summary>
    Running,

    /// <summary>Completed successfully.</summary>
    Succeeded,

    /// <summary>Completed with failure.</summary>
    Failed,
}
