namespace SolleTor.Keeper.Windows;

/// <summary>Child-tier guard rule identifiers.</summary>
public static class ChildProcessGuardRules
{
    /// <summary>High-risk executable.</summary>
    public const string HighRiskExecutable = "high_risk_executable";
    /// <summary>Browser limit.</summary>
    public const string BrowserLimit = "browser_limit";
    /// <summary>Blocked path.</summary>
    public const string BlockedPath = "blocked_path";
    /// <summary>User-writable Windows path.</summary>
    public const string UserWritableWindowsPath = "user_writable_windows_path";
    /// <summary>Outside allowed paths.</summary>
    public const string OutsideAllowedPaths = "outside_allowed_paths";
    /// <summary>Own companion executable.</summary>
    public const string OwnCompanionExecutable = "own_companion_executable";
    /// <summary>Browser allowed.</summary>
    public const string BrowserAllowed = "browser_allowed";
    /// <summary>Executable path unavailable.</summary>
    public const string ExecutablePathUnavailable = "executable_path_unavailable";
    /// <summary>Executable path unnormalizable.</summary>
    public const string ExecutablePathUnnormalizable = "executable_path_unnormalizable";
    /// <summary>Well known per user app.</summary>
    public const string WellKnownPerUserApp = "well_known_per_user_app";
    /// <summary>Well known system component.</summary>
    public const string WellKnownSystemComponent = "well_known_system_component";
    /// <summary>Unknown path block disabled.</summary>
    public const string UnknownPathBlockDisabled = "unknown_path_block_disabled";
    /// <summary>Allowed path.</summary>
    public const string AllowedPath = "allowed_path";
}
