/*
 * Declares two named-pipe name constants and a set of plain JSON message classes, with every
 * property bound to a snake_case wire name through JsonPropertyName. CompanionPipeRequest carries
 * a command string plus optional fields and nested lists. CompanionPipeResponse groups status,
 * watched-app, notification, command and verdict records into lists. The classes hold no logic or
 * shared state, so any call order works: values only pass through System.Text.Json serialization.
 */
using System.Text.Json.Serialization;

namespace SolleTor.Monitor.Contracts;

/// <summary>
/// Holds two distinct pipe name strings; a peer has to use the identical string to reach the same
/// pipe.
/// </summary>
public static class CompanionPipeContracts
{
    public const string PipeName = "SolleTor.Keeper.MR.Pipe";
    public const string WebGuardPipeName = "SolleTor.Keeper.MR.WebGuard.Pipe";
}

/// <summary>
/// Renaming a C# property here is harmless on the wire, but editing a JsonPropertyName string
/// changes the field the other side must send or read.
/// </summary>
public sealed class CompanionPipeRequest
{
    /// <summary>
    /// Strings default to empty rather than null, so a JSON payload that omits a text field still
    /// yields a non-null value after deserialization.
    /// </summary>
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Nullable numbers stay null when the JSON omits them, which lets a reader tell "not sent"
    /// apart from an explicit 0.
    /// </summary>
    [JsonPropertyName("remaining_seconds")]
    public int? RemainingSeconds { get; set; }

    [JsonPropertyName("window_seconds")]
    public int? WindowSeconds { get; set; }

    [JsonPropertyName("unlock_count")]
    public int? UnlockCount { get; set; }

    [JsonPropertyName("foreground_process_id")]
    public int? ForegroundProcessId { get; set; }

    [JsonPropertyName("idle_seconds")]
    public int? IdleSeconds { get; set; }

    [JsonPropertyName("command_id")]
    public string CommandId { get; set; } = string.Empty;

    [JsonPropertyName("executable_path")]
    public string ExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("app_name")]
    public string AppName { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("approved_until_seconds")]
    public int? ApprovedUntilSeconds { get; set; }

    [JsonPropertyName("requested_minutes")]
    public int? RequestedMinutes { get; set; }

    [JsonPropertyName("user_sid")]
    public string UserSid { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the response lists, these lists have no initializer, so they are null when absent and
    /// must be null-checked before iterating.
    /// </summary>
    [JsonPropertyName("window_states")]
    public List<CompanionWindowState>? WindowStates { get; set; }

    [JsonPropertyName("web_visits")]
    public List<CompanionWebVisit>? WebVisits { get; set; }

    [JsonPropertyName("web_guard_liveness")]
    public CompanionWebGuardLiveness? WebGuardLiveness { get; set; }

    [JsonPropertyName("web_verdict_result")]
    public CompanionWebVerdictResult? WebVerdictResult { get; set; }

    [JsonPropertyName("guidance_response")]
    public CompanionGuidanceResponse? GuidanceResponse { get; set; }
}

/// <summary>
/// Each field is independent: TabId, OccurredAtUtc and Blocked are nullable, while the three
/// strings fall back to empty.
/// </summary>
public sealed class CompanionWebVisit
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("registrable_domain")]
    public string RegistrableDomain { get; set; } = string.Empty;

    [JsonPropertyName("tab_id")]
    public int? TabId { get; set; }

    [JsonPropertyName("browser")]
    public string Browser { get; set; } = string.Empty;

    /// <summary>
    /// DateTimeOffset keeps the offset, so a timestamp written with a non-zero offset round-trips
    /// with that offset rather than being forced to UTC.
    /// </summary>
    [JsonPropertyName("occurred_at_utc")]
    public DateTimeOffset? OccurredAtUtc { get; set; }

    [JsonPropertyName("blocked")]
    public bool? Blocked { get; set; }
}

/// <summary>
/// Both fields are non-nullable, so a missing process_id reads as 0 and a missing minimized reads
/// as false.
/// </summary>
public sealed class CompanionWindowState
{
    [JsonPropertyName("process_id")]
    public int ProcessId { get; set; }

    [JsonPropertyName("minimized")]
    public bool Minimized { get; set; }
}

/// <summary>
/// Every list is initialized with an empty collection expression, so a fresh response, or one
/// parsed from JSON lacking those arrays, has empty lists instead of null.
/// </summary>
public sealed class CompanionPipeResponse
{
    /// <summary>
    /// These two defaults fill in when the field is not set, both for a newly constructed object
    /// and for JSON that omits the field.
    /// </summary>
    [JsonPropertyName("service_name")]
    public string ServiceName { get; set; } = "SolleTor.Keeper.MR";

    [JsonPropertyName("service_status")]
    public string ServiceStatus { get; set; } = "Running";

    /// <summary>
    /// Not initialized, so an unset value is default(DateTimeOffset), which is
    /// DateTimeOffset.MinValue with a zero offset.
    /// </summary>
    [JsonPropertyName("generated_at_utc")]
    public DateTimeOffset GeneratedAtUtc { get; set; }

    [JsonPropertyName("statuses")]
    public List<CompanionQuotaStatus> Statuses { get; set; } = [];

    [JsonPropertyName("watched_apps")]
    public List<CompanionWatchedApp> WatchedApps { get; set; } = [];

    [JsonPropertyName("notifications")]
    public List<CompanionNotification> Notifications { get; set; } = [];

    [JsonPropertyName("device_lock_command")]
    public CompanionDeviceLockCommand? DeviceLockCommand { get; set; }

    [JsonPropertyName("path_permission_requests")]
    public List<CompanionPathPermissionRequest> PathPermissionRequests { get; set; } = [];

    [JsonPropertyName("unknown_app_candidates")]
    public List<CompanionUnknownAppCandidate> UnknownAppCandidates { get; set; } = [];

    [JsonPropertyName("approved_apps")]
    public List<CompanionApprovedApp> ApprovedApps { get; set; } = [];

    [JsonPropertyName("process_close_commands")]
    public List<CompanionProcessCloseCommand> ProcessCloseCommands { get; set; } = [];

    [JsonPropertyName("control_result")]
    public CompanionControlResult? ControlResult { get; set; }

    [JsonPropertyName("web_verdicts")]
    public List<CompanionWebVerdict> WebVerdicts { get; set; } = [];

    [JsonPropertyName("guidance_messages")]
    public List<CompanionGuidanceMessage> GuidanceMessages { get; set; } = [];

    /// <summary>
    /// Defaults to empty instead of null, so a check for a reported error has to test for empty
    /// content.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;
}

/// <summary>
/// The mix of non-nullable and nullable fields means DailyLimitSeconds and ActiveProcessCount read
/// as 0 when absent, while RemainingSeconds and the schedule fields read as null.
/// </summary>
public sealed class CompanionWatchedApp
{
    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("daily_limit_seconds")]
    public int DailyLimitSeconds { get; set; }

    [JsonPropertyName("remaining_seconds")]
    public int? RemainingSeconds { get; set; }

    /// <summary>
    /// The default here is "idle", unlike CompanionQuotaStatus, whose State defaults to "active";
    /// code that reads an unsent state gets a different word from each class.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = "idle";

    [JsonPropertyName("reason_code")]
    public string ReasonCode { get; set; } = string.Empty;

    [JsonPropertyName("status_message")]
    public string StatusMessage { get; set; } = string.Empty;

    [JsonPropertyName("active_process_count")]
    public int ActiveProcessCount { get; set; }

    /// <summary>
    /// Starts as an empty list. ActiveProcessCount is a separate field with nothing tying it to
    /// this list's length.
    /// </summary>
    [JsonPropertyName("active_process_ids")]
    public List<int> ActiveProcessIds { get; set; } = [];

    [JsonPropertyName("temporary_unlock_until")]
    public DateTimeOffset? TemporaryUnlockUntil { get; set; }

    [JsonPropertyName("schedule_next_change_utc")]
    public DateTimeOffset? ScheduleNextChangeUtc { get; set; }

    [JsonPropertyName("schedule_allowed_after_change")]
    public bool? ScheduleAllowedAfterChange { get; set; }
}

/// <summary>
/// Only the string fields have defaults. An unset LockAtUtc is DateTimeOffset.MinValue, and
/// ShouldLockNow is false.
/// </summary>
public sealed class CompanionDeviceLockCommand
{
    [JsonPropertyName("command_id")]
    public string CommandId { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("remaining_seconds")]
    public int RemainingSeconds { get; set; }

    [JsonPropertyName("lock_at_utc")]
    public DateTimeOffset LockAtUtc { get; set; }

    [JsonPropertyName("should_lock_now")]
    public bool ShouldLockNow { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("unlock_count")]
    public int UnlockCount { get; set; }
}

/// <summary>
/// All four fields are non-nullable, so an absent process_id or grace_seconds is read as 0, not as
/// missing.
/// </summary>
public sealed class CompanionProcessCloseCommand
{
    [JsonPropertyName("command_id")]
    public string CommandId { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("process_id")]
    public int ProcessId { get; set; }

    [JsonPropertyName("grace_seconds")]
    public int GraceSeconds { get; set; }
}

/// <summary>
/// ApprovedUntilUtc is nullable while ApprovedAtUtc is not, so only the end time can carry an
/// explicit "not sent" state.
/// </summary>
public sealed class CompanionApprovedApp
{
    [JsonPropertyName("app_name")]
    public string AppName { get; set; } = string.Empty;

    [JsonPropertyName("executable_path")]
    public string ExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("approved_until_utc")]
    public DateTimeOffset? ApprovedUntilUtc { get; set; }

    [JsonPropertyName("approved_at_utc")]
    public DateTimeOffset ApprovedAtUtc { get; set; }
}

/// <summary>
/// SeenCount is 0 when absent. Both timestamps fall back to DateTimeOffset.MinValue rather than
/// null.
/// </summary>
public sealed class CompanionUnknownAppCandidate
{
    [JsonPropertyName("app_name")]
    public string AppName { get; set; } = string.Empty;

    [JsonPropertyName("executable_path")]
    public string ExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("first_seen_at_utc")]
    public DateTimeOffset FirstSeenAtUtc { get; set; }

    [JsonPropertyName("last_seen_at_utc")]
    public DateTimeOffset LastSeenAtUtc { get; set; }

    [JsonPropertyName("seen_count")]
    public int SeenCount { get; set; }
}

/// <summary>
/// RemainingSeconds, UsedSeconds and DailyLimitSeconds are separate fields; nothing in the class
/// keeps them consistent with one another.
/// </summary>
public sealed class CompanionQuotaStatus
{
    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("remaining_seconds")]
    public int RemainingSeconds { get; set; }

    [JsonPropertyName("used_seconds")]
    public int UsedSeconds { get; set; }

    [JsonPropertyName("daily_limit_seconds")]
    public int DailyLimitSeconds { get; set; }

    [JsonPropertyName("updated_at_utc")]
    public DateTimeOffset UpdatedAtUtc { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; } = "active";

    [JsonPropertyName("reason_code")]
    public string ReasonCode { get; set; } = string.Empty;

    [JsonPropertyName("status_message")]
    public string StatusMessage { get; set; } = string.Empty;

    /// <summary>
    /// This is the only nullable field in this class, so it is the only one that stays null rather
    /// than taking a default when the JSON leaves it out.
    /// </summary>
    [JsonPropertyName("temporary_unlock_until")]
    public DateTimeOffset? TemporaryUnlockUntil { get; set; }
}
