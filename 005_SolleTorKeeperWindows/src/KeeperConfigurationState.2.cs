/*
 * Holds a snapshot of protection switches, account lists, browser ids, time-zone values and custom
 * executable path lists. Every property is init-only, so values are fixed once the object
 * initializer finishes.
 */
namespace SolleTor.Keeper.Windows;

public sealed class KeeperConfigurationState
{
    public bool IsTamperProofingEnabled { get; init; }

    public bool IsChildAdminPreventionEnabled { get; init; }

    public bool IsChildProcessExecutionGuardEnabled { get; init; }

    public bool IsChildHighRiskExecutableBlockEnabled { get; init; }

    public bool IsChildBrowserLimitEnabled { get; init; }

    public bool IsChildUnknownPathExecutableBlockEnabled { get; init; }

    public bool IsServiceAutoStartEnforcementEnabled { get; init; }

    public bool IsSystemIntegrityAutoRepairEnabled { get; init; }

    public bool IsSystemTimeSafeguardEnabled { get; init; }

    /// <summary>
    /// Each list defaults to an empty array and each string to empty when the initializer leaves it
    /// out, so readers can enumerate or compare without a null check unless null is assigned
    /// explicitly.
    /// </summary>
    public IReadOnlyList<string> WatchedAccounts { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> WatchedAccountSids { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ProtectedAccounts { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ChildAllowedBrowserIds { get; init; } = Array.Empty<string>();

    public string ApprovedTimeZoneId { get; init; } = string.Empty;

    public string CurrentTimeZoneId { get; init; } = string.Empty;

    public string CurrentTimeZoneDisplayName { get; init; } = string.Empty;

    public IReadOnlyList<string> CustomAllowedExecutablePaths { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> CustomBlockedExecutablePaths { get; init; } = Array.Empty<string>();
}
