/*
 * Groups string constants naming the rules a child-process guard decision can cite, covering
 * blocking, allowing and path-lookup failure cases. Each value is a fixed snake_case identifier,
 * so editing one changes the text seen by every user of that constant, while renaming only the C#
 * member leaves the text alone.
 */
namespace SolleTor.Keeper.Windows;

public static class ChildProcessGuardRules
{
    public const string HighRiskExecutable = "high_risk_executable";
    public const string BrowserLimit = "browser_limit";
    public const string BlockedPath = "blocked_path";
    public const string UserWritableWindowsPath = "user_writable_windows_path";
    public const string OutsideAllowedPaths = "outside_allowed_paths";
    public const string OwnCompanionExecutable = "own_companion_executable";
    public const string BrowserAllowed = "browser_allowed";
    public const string ExecutablePathUnavailable = "executable_path_unavailable";
    public const string ExecutablePathUnnormalizable = "executable_path_unnormalizable";
    public const string WellKnownPerUserApp = "well_known_per_user_app";
    public const string WellKnownSystemComponent = "well_known_system_component";
    public const string UnknownPathBlockDisabled = "unknown_path_block_disabled";
    public const string AllowedPath = "allowed_path";
}
