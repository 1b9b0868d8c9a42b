using System.Text.Json.Serialization;

namespace SolleTor.Keeper.MR.Options;

/// <summary>
/// Bound from the "Monitoring" configuration section; relative file paths are presumably resolved
/// under DataRootPath.
/// </summary>
public sealed class MonitoringOptions
{
    public const string SectionName = "Monitoring";

    /// <summary>
    /// Left unexpanded here; the %ProgramData% token must be expanded by whoever consumes it.
    /// </summary>
    public string DataRootPath { get; set; } = @"%ProgramData%\SolleTor";
    public string PolicyFilePath { get; set; } = @"state\policies.json";
    public string UsageFilePath { get; set; } = @"state\usage.json";
    public string CoreSnapshotFilePath { get; set; } = @"state\policy-core-snapshot.json";
    public string PathPermissionRequestLogPath { get; set; } = @"state\path-permission-requests.jsonl";
    public string ApprovedAppLogPath { get; set; } = @"state\approved-apps.jsonl";
    public string RemoteSyncCredentialFilePath { get; set; } = @"state\remote-sync-credentials.bin";
    public string RemoteSyncDeviceKeyFilePath { get; set; } = @"state\remote-sync-device-key.bin";
    public bool EnableCompanionDebugCommands { get; set; }
    /// <summary>Tracks the last reason used to disable each local account by Windows SID.</summary>
    public string AccountDisableStateFilePath { get; set; } = @"state\disabled-accounts.json";
    public string DeviceLockStateFilePath { get; set; } = @"state\device-lock-state.json";
    /// <summary>Tracks Windows accounts this Keeper instance has observed before for new-local-account discovery.</summary>
    public string SeenLocalAccountStateFilePath { get; set; } = @"state\seen-local-accounts.json";
    /// <summary>Durable snapshot of locally observed keeper_* rows waiting for successful server sync upload.</summary>
    public string KeeperEventOutboxFilePath { get; set; } = @"state\keeper-events-outbox.json";
    /// <summary>Durable SolleTor WebGuard supervision liveness ledger written by Keeper.</summary>
    public string WebGuardLivenessStateFilePath { get; set; } = @"state\webguard-liveness.json";
    /// <summary>Grace window for WebGuard heartbeat before block-mode enforcement may engage.</summary>
    public int WebGuardLivenessGraceSeconds { get; set; } = 90;
    /// <summary>When true (default), the default user profile enters block mode when WebGuard supervision is absent or stale for new navigations.</summary>
    public bool EnableWebGuardUnsupervisedBlock { get; set; } = true;
    /// <summary>Best-effort re-assert cadence for managed Chromium/Edge URL-block policy from Keeper.</summary>
    public int WebGuardPolicyReassertIntervalSeconds { get; set; } = 900;
    /// <summary>Durable Keeper clock-anchor state under ProgramData.</summary>
    public string ClockTamperStateFilePath { get; set; } = @"state\clock-state.json";
    /// <summary>Tolerance for wall-clock vs monotonic evaluation before marking clock drift.</summary>
    public int ClockTamperToleranceSeconds { get; set; } = 60;
    /// <summary>Maximum age of a server-time anchor that may be extended with the standby drift budget while offline.</summary>
    public int ClockServerTimeMaxAgeSeconds { get; set; } = 900;
    /// <summary>Maximum whole-second forward drift allowed per offline hour before treating the wall clock as suspect.</summary>
    public int ClockOfflineForwardDriftBudgetSecondsPerHour { get; set; } = 2;
    /// <summary>
    /// Full sweep cadence, which is also the fallback when the WMI watcher cannot start; 300 means
    /// every five minutes.
    /// </summary>
    public int SweepIntervalSeconds { get; set; } = 300;
    /// <summary>
    /// Remaining-quota checks run much more often than sweeps, so a limit is enforced within about
    /// five seconds of running out.
    /// </summary>
    public int LiveQuotaCheckIntervalSeconds { get; set; } = 5;
    public int UsageFlushIntervalSeconds { get; set; } = 30;
    /// <summary>How often to persist warning dedupe and daily totals when no process lifecycle event runs (used as System-object maint piggyback cadence).</summary>
    public int CoreSnapshotPersistIntervalSeconds { get; set; } = 60;
    /// <summary>
    /// Legacy: former System-only session-0 GetLastInputInfo master throttle. Retained for JSON compatibility;
    /// session-0 idle-launch machine activity uses RM-listener signals only. Interactive helper tick speed uses Interactive2fa.
    /// </summary>
    public int UserActivityProbeIntervalSeconds { get; set; } = 2;
    /// <summary>
    /// After this much RM-derived continuous idle, GracefullyCloseMatchingProcesses may terminate a process that still has a visible
    /// top-level window in its session (covers unattended apps that show UI). When the activity listener has not provided a fresh
    /// CLOSE_WINDOW sample, headless user-context processes may still be closed.
    /// Windowless user-context processes are closed even sooner via idle guard and a short-lived start grace.
    /// Headless user work still defers while any interactive session is active, using the same idle threshold.
    /// </summary>
    public int IdleThresholdSeconds { get; set; } = 300;
    public int GracefulCloseSeconds { get; set; } = 5;
    public int BlockedNotificationCooldownSeconds { get; set; } = 60;
    /// <summary>
    /// Zero by default, meaning no delay is configured.
    /// </summary>
    public int SoftPostQuotaTerminationDelaySeconds { get; set; }
    /// <summary>Stable reason codes that may trigger immediate termination when the matched process exits within the relaunch-spam window.</summary>
    public string[] SoftPostQuotaTerminationReasonCodes { get; set; } =
    [
        "blocked_quota_exhausted",
        "blocked_screen_time_exhausted"
    ];
    public int RelaunchSpamWindowSeconds { get; set; } = 60;
    /// <summary>
    /// Zero by default; how a zero threshold is treated is decided by the consumer.
    /// </summary>
    public int RelaunchSpamEscalationThreshold { get; set; }
    /// <summary>
    /// Unlock grace steps down on repeated unlocks, 300 then 60 then 10 seconds, and the final step
    /// defaults to 0.
    /// </summary>
    public int DeviceLockFirstUnlockGraceSeconds { get; set; } = 300;
    public int DeviceLockSecondUnlockGraceSeconds { get; set; } = 60;
    public int DeviceLockRepeatedUnlockGraceSeconds { get; set; } = 10;
    public int DeviceLockFinalUnlockGraceSeconds { get; set; }
    /// <summary>
    /// Warnings fire at remaining seconds, in descending order: 15, 10, 5, 2 and 1 minutes.
    /// </summary>
    public int[] WarningThresholdSeconds { get; set; } = [900, 600, 300, 120, 60];
    public bool EnableBuiltInDefaultChildDeviceScreenTimePolicies { get; set; } = true;
    public bool EnableWmiProcessStartWatcher { get; set; } = true;
    /// <summary>
    /// Backend selector string; "auto" is the default value.
    /// </summary>
    public string ProcessLifecycleWatcherBackend { get; set; } = "auto";
    public bool EnableChildExecutionGuard { get; set; } = true;
    public string[] ChildExecutionGuardUserSids { get; set; } = [];
    public string[] ChildExecutionAllowedPathPrefixes { get; set; } = [];
    public string[] ChildExecutionBlockedPathPrefixes { get; set; } = [];
    public string[] ChildExecutionHighRiskExecutableNames { get; set; } = [];
    public bool BlockUnknownChildExecutablesOutsideTrustedRoots { get; set; } = true;
    public bool BlockHighRiskChildExecutables { get; set; } = true;
    /// <summary>
    /// Local-time "HH:mm" boundary at which daily totals roll over.
    /// </summary>
    public string DayResetTimeLocal { get; set; } = "00:00";
    public bool BlockChildExecutablesWithMissingPath { get; set; }
    /// <summary>
    /// Legacy experimental wall-clock log only. Idle seconds for machine-owned floors come from RM-linked activity feeds,
    /// not synthetic user-input APIs (see accounting engine).
    /// </summary>
    public bool EnableUserActivityProbe { get; set; }
    /// <summary>When true, logs compact per-process lifecycle JSONL rows (noisy on busy systems).</summary>
    public bool EnableVerboseProcessDiagnostics { get; set; }
    public bool EnableDiagnostics { get; set; } = true;
    public string DiagnosticsFilePath { get; set; } = @"logs\monitor.jsonl";
    /// <summary>
    /// A 10 MiB rotation size (10 × 1024 × 1024 = 10,485,760 bytes) with five retained files, so
    /// about 60 MiB at most including the active file.
    /// </summary>
    public long DiagnosticsMaxFileBytes { get; set; } = 10 * 1024 * 1024;
    public int DiagnosticsRetainedFileCount { get; set; } = 5;
    /// <summary>
    /// When true, a WTS lock immediately disables the interactive 2FA helper account.
    /// Server ownership and break-glass state are still honored through readjustment and legacy policy blocks.
    /// </summary>
    public bool DisableUserAccountOnDeviceLock { get; set; }
    public bool EnableDeviceLockEnforcement { get; set; } = true;
    /// <summary>
    /// When true, eligible session-0 KeeperEM `ondemand` launches spawn before SolleTorKeeper's async blocker RPC except user-wide quota exhaustion.
    /// Disable by configuration if the warning helper experiences startup responsiveness issues while Keeper churns.
    /// </summary>
    public bool EnableKeeperEMOnDemandLaunch { get; set; } = true;
    /// <summary>
    /// Windows executable name or physical path for KeeperEM; combined with TrustedHostInstallRoots in
    /// TrustedLaunchPathValidator. Mirrored as `helper_path` on session-start and warning payloads.
    /// </summary>
    public string KeeperEMExecutablePath { get; set; } = @"KeeperEM\SolleTor.Keeper.EM.exe";
    /// <summary>
    /// When true, session-0 child monitored launches with SOLLETOR_MONITORED_TOKEN_HEX also arrange a per-holder
    /// KeeperEM **Sensor** (paired Warning→Keeper HTTP) via ProcessSensorBridge / KeeperEmSensorLaunchPreflight.
    /// Disable to rely on SOLLETOR_PROCESS_TREE_ID + classic parent paired PID env only.
    /// </summary>
    public bool EnableKeeperEMSensorLaunch { get; set; } = true;
    /// <summary>
    /// Windows executable name or physical path for SolleTor.Keeper.EM.Sensor.exe; combined with
    /// TrustedHostInstallRoots in TrustedLaunchPathValidator.
    /// Mirrored as `helper_path` on session-start and warning payloads.
    /// </summary>
    public string KeeperEMSensorExecutablePath { get; set; } = @"SolleTor.Keeper.EM.Sensor.exe";
    /// <summary>
    /// With the default 180, the helper may be launched three minutes before a warning is due.
    /// </summary>
    public int KeeperEMWarningPrelaunchLeadSeconds { get; set; } = 180;
}
