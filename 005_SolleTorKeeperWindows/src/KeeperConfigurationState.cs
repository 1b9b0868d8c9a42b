/*
 * Holds an immutable snapshot of keeper settings: on/off flags for each protection, lists of
 * watched and protected accounts and allowed browsers, approved and current time zone details, and
 * custom executable allow and block paths.
 */
using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Windows
{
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
        /// Lists default to empty arrays and strings to empty, so an initializer that leaves them
        /// out produces no nulls.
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

    /// <summary>
    /// Kinds returned by KeeperAdminAllowlist.ComputeActions: Demote takes a non-approved account
    /// out of the admins, and Restore adds an approved one back.
    /// </summary>
    public enum KeeperAdminAllowlistActionKind
    {
        Demote,
        Restore
    }
}
