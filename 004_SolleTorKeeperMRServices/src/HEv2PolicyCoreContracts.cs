/*
 * Defines the System.Text.Json shapes exchanged with a policy core: internal request and event
 * types, plus public result, status and snapshot types. Each request type presets schema_version
 * to 1 and a fixed "type" string. Events share the generic PolicyCoreEventRequest envelope and
 * nest a specific payload class under "payload". Every wire name comes from a JsonPropertyName
 * attribute, so renaming a C# property leaves the JSON unchanged, while editing an attribute
 * string changes the format. Non-nullable strings and lists start out empty, so they stay non-null
 * when the JSON omits them.
 */
using SolleTor.Keeper.MR.Models;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Configuration request written with type "core_config". The platform is preset to "windows" and
/// device_id to an empty string. The required day-reset time and warning thresholds must be set in
/// every object initializer, or the code does not compile.
/// </summary>
internal sealed class PolicyCoreConfigRequest
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; } = 1;

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = "core_config";

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "windows";

    /// <summary>
    /// A plain string: nothing here checks its format, so whatever text the caller supplies is
    /// written unchanged.
    /// </summary>
    [JsonPropertyName("day_reset_time_local")]
    public required string DayResetTimeLocal { get; init; }

    /// <summary>
    /// The array order and contents are written as given. Being required only forces the caller to
    /// assign it, so an empty array is still accepted here.
    /// </summary>
    [JsonPropertyName("warning_threshold_seconds")]
    public required int[] WarningThresholdSeconds { get; init; }

    /// <summary>
    /// Nullable, and unlike keep_other_web_sessions it has no JsonIgnore attribute. Whether a null
    /// is written or dropped therefore depends on the serializer options in use.
    /// </summary>
    [JsonPropertyName("lease_duration_seconds")]
    public long? LeaseDurationSeconds { get; init; }
}

/// <summary>
/// Policy bundle request written with type "policy_bundle". All four lists start as new empty
/// lists, so a bundle with nothing assigned serializes them as [] rather than null.
/// </summary>
internal sealed class PolicyCorePolicyBundleRequest
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; } = 1;

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = "policy_bundle";

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    [JsonPropertyName("policy_hash")]
    public string PolicyHash { get; init; } = string.Empty;

    /// <summary>
    /// Revision and update time are nullable, so a bundle can be sent with only a hash.
    /// PolicyCorePolicyReplaceResult returns a non-nullable revision and hash under the same JSON
    /// names.
    /// </summary>
    [JsonPropertyName("policy_revision")]
    public long? PolicyRevision { get; init; }

    [JsonPropertyName("policy_updated_at")]
    public DateTimeOffset? PolicyUpdatedAt { get; init; }

    [JsonPropertyName("child_bindings")]
    public List<PolicyChildBindingEntry> ChildBindings { get; init; } = new();

    [JsonPropertyName("policy_groups")]
    public List<PolicyGroupSummaryEntry> PolicyGroups { get; init; } = new();

    [JsonPropertyName("default_policies")]
    public List<AppPolicy> DefaultPolicies { get; init; } = new();

    [JsonPropertyName("child_policies")]
    public List<ChildPolicyEntry> ChildPolicies { get; init; } = new();
}

/// <summary>
/// Generic event envelope with type "event". TPayload is unconstrained, so any class can be nested
/// under "payload" and is serialized with its own JsonPropertyName mappings. The identity, source,
/// timestamp, offset and payload are all required, while the sequence number is optional.
/// </summary>
internal sealed class PolicyCoreEventRequest<TPayload>
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; } = 1;

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = "event";

    [JsonPropertyName("event_id")]
    public required string EventId { get; init; }

    [JsonPropertyName("event_type")]
    public required string EventType { get; init; }

    [JsonPropertyName("source")]
    public required string Source { get; init; }

    [JsonPropertyName("sequence_number")]
    public long? SequenceNumber { get; init; }

    [JsonPropertyName("occurred_at_utc")]
    public required DateTimeOffset OccurredAtUtc { get; init; }

    /// <summary>
    /// A whole-minute offset kept apart from OccurredAtUtc, so it does not depend on the offset
    /// stored inside that DateTimeOffset.
    /// </summary>
    [JsonPropertyName("local_offset_minutes")]
    public required int LocalOffsetMinutes { get; init; }

    [JsonPropertyName("payload")]
    public required TPayload Payload { get; init; }
}

/// <summary>
/// Process-start payload. Only the subject platform id, process id, raw name and the two path flags
/// are required, and every other field is nullable. Compared with
/// PolicyCoreProcessObservationPayload, it adds path_class and signer_id and makes
/// subject_platform_id mandatory.
/// </summary>
internal sealed class PolicyCoreProcessStartedPayload
{
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("subject_id")]
    public string? SubjectId { get; init; }

    [JsonPropertyName("subject_platform_id")]
    public required string SubjectPlatformId { get; init; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }

    [JsonPropertyName("process_id")]
    public required int ProcessId { get; init; }

    [JsonPropertyName("process_started_at_utc")]
    public DateTimeOffset? ProcessStartedAtUtc { get; init; }

    [JsonPropertyName("raw_process_name")]
    public required string RawProcessName { get; init; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    [JsonPropertyName("package_name")]
    public string? PackageName { get; init; }

    [JsonPropertyName("desktop_id")]
    public string? DesktopId { get; init; }

    [JsonPropertyName("normalized_path")]
    public string? NormalizedPath { get; init; }

    /// <summary>
    /// Sent as its own flag alongside the nullable normalized_path, so the payload states path
    /// presence explicitly rather than leaving it implied by a null.
    /// </summary>
    [JsonPropertyName("path_present")]
    public required bool PathPresent { get; init; }

    [JsonPropertyName("is_trusted_location")]
    public required bool IsTrustedLocation { get; init; }

    /// <summary>
    /// Not required, so an initializer that omits it sends false.
    /// </summary>
    [JsonPropertyName("is_os_component")]
    public bool IsOsComponent { get; init; }

    [JsonPropertyName("path_class")]
    public string? PathClass { get; init; }

    [JsonPropertyName("signer_id")]
    public string? SignerId { get; init; }
}

/// <summary>
/// Remote usage payload in which all four fields are required. usage_date is a free string, and no
/// date format is enforced by this type.
/// </summary>
internal sealed class PolicyCoreRemoteUsageObservedPayload
{
    [JsonPropertyName("subject_platform_id")]
    public required string SubjectPlatformId { get; init; }

    [JsonPropertyName("tracking_key")]
    public required string TrackingKey { get; init; }

    [JsonPropertyName("remote_consumed_seconds")]
    public required int RemoteConsumedSeconds { get; init; }

    [JsonPropertyName("usage_date")]
    public required string UsageDate { get; init; }
}

/// <summary>
/// Process-stop payload in which only process_id is required. The device, platform and subject
/// fields are nullable.
/// </summary>
internal sealed class PolicyCoreProcessStoppedPayload
{
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("subject_platform_id")]
    public string? SubjectPlatformId { get; init; }

    [JsonPropertyName("process_id")]
    public required int ProcessId { get; init; }
}

/// <summary>
/// Wraps many observations in one payload. The required keyword only forces both members to be
/// assigned, so an empty Observations list is still allowed.
/// </summary>
internal sealed class PolicyCoreProcessSnapshotBatchPayload
{
    [JsonPropertyName("scope")]
    public required string Scope { get; init; }

    [JsonPropertyName("observations")]
    public required List<PolicyCoreProcessObservationPayload> Observations { get; init; }
}

/// <summary>
/// Per-process observation inside a snapshot batch. Unlike the start payload, subject_platform_id
/// is optional here, and three nullable web fields are added.
/// </summary>
internal sealed class PolicyCoreProcessObservationPayload
{
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("subject_id")]
    public string? SubjectId { get; init; }

    [JsonPropertyName("subject_platform_id")]
    public string? SubjectPlatformId { get; init; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }

    [JsonPropertyName("process_id")]
    public required int ProcessId { get; init; }

    [JsonPropertyName("process_started_at_utc")]
    public DateTimeOffset? ProcessStartedAtUtc { get; init; }

    [JsonPropertyName("raw_process_name")]
    public required string RawProcessName { get; init; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    [JsonPropertyName("package_name")]
    public string? PackageName { get; init; }

    [JsonPropertyName("desktop_id")]
    public string? DesktopId { get; init; }

    [JsonPropertyName("normalized_path")]
    public string? NormalizedPath { get; init; }

    [JsonPropertyName("path_present")]
    public required bool PathPresent { get; init; }

    [JsonPropertyName("is_trusted_location")]
    public required bool IsTrustedLocation { get; init; }

    [JsonPropertyName("is_os_component")]
    public bool IsOsComponent { get; init; }

    [JsonPropertyName("web_domain")]
    public string? WebDomain { get; init; }

    [JsonPropertyName("web_url")]
    public string? WebUrl { get; init; }

    [JsonPropertyName("web_category")]
    public string? WebCategory { get; init; }

    /// <summary>
    /// The property-level WhenWritingNull condition drops the key entirely when the value is null,
    /// whatever the global options say. The JSON therefore carries the key only as true or false.
    /// </summary>
    [JsonPropertyName("keep_other_web_sessions")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? KeepOtherWebSessions { get; init; }
}

/// <summary>
/// Foreground change payload. process_id is nullable here, unlike the start and stop payloads, so a
/// change can be reported without a process.
/// </summary>
internal sealed class PolicyCoreForegroundAppChangedPayload
{
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("subject_platform_id")]
    public string? SubjectPlatformId { get; init; }

    [JsonPropertyName("process_id")]
    public int? ProcessId { get; init; }
}

/// <summary>
/// Carries only identifiers. Any timing for the activity comes from the enclosing envelope's
/// occurred_at_utc and local_offset_minutes.
/// </summary>
internal sealed class PolicyCoreSessionActivityPayload
{
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("subject_platform_id")]
    public string? SubjectPlatformId { get; init; }
}

/// <summary>
/// Visibility payload whose tracking_key and visible fields have no required marker. An instance
/// built without them sends an empty key and false.
/// </summary>
internal sealed class PolicyCoreGroupVisibilityPayload
{
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("subject_platform_id")]
    public string? SubjectPlatformId { get; init; }

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; init; } = string.Empty;

    [JsonPropertyName("visible")]
    public bool Visible { get; init; }
}

/// <summary>
/// Tick request with type "tick_request". It is sent without the event envelope, so it has no event
/// id, source, sequence number or payload, only a time, an offset and a reason string.
/// </summary>
internal sealed class PolicyCoreTickRequest
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; } = 1;

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = "tick_request";

    [JsonPropertyName("occurred_at_utc")]
    public required DateTimeOffset OccurredAtUtc { get; init; }

    [JsonPropertyName("local_offset_minutes")]
    public required int LocalOffsetMinutes { get; init; }

    [JsonPropertyName("tick_reason")]
    public required string TickReason { get; init; }
}

/// <summary>
/// Status query with type "status_query" for one subject. include_runtime_ids defaults to false
/// when the initializer leaves it out.
/// </summary>
internal sealed class PolicyCoreStatusQueryRequest
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; } = 1;

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = "status_query";

    [JsonPropertyName("occurred_at_utc")]
    public required DateTimeOffset OccurredAtUtc { get; init; }

    [JsonPropertyName("local_offset_minutes")]
    public required int LocalOffsetMinutes { get; init; }

    [JsonPropertyName("subject_platform_id")]
    public required string SubjectPlatformId { get; init; }

    [JsonPropertyName("include_runtime_ids")]
    public bool IncludeRuntimeIds { get; init; }
}

/// <summary>
/// Create result read back from the core. It reuses the config request's JSON names for platform,
/// day_reset_time_local and warning_threshold_seconds. With no initializer, schema_version reads as
/// 0 when the JSON omits it.
/// </summary>
internal sealed class PolicyCoreCreateResult
{
    /// <summary>
    /// A uint, so a negative number in the JSON makes System.Text.Json throw instead of producing a
    /// value.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; }

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = string.Empty;

    [JsonPropertyName("platform")]
    public string Platform { get; init; } = string.Empty;

    [JsonPropertyName("day_reset_time_local")]
    public string DayResetTimeLocal { get; init; } = string.Empty;

    [JsonPropertyName("warning_threshold_seconds")]
    public int[] WarningThresholdSeconds { get; init; } = Array.Empty<int>();
}

/// <summary>
/// Public policy replacement result. Its revision and hash are non-nullable, and missing booleans
/// read as false.
/// </summary>
public sealed class PolicyCorePolicyReplaceResult
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; }

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = string.Empty;

    [JsonPropertyName("accepted")]
    public bool Accepted { get; init; }

    [JsonPropertyName("policy_revision")]
    public long PolicyRevision { get; init; }

    [JsonPropertyName("policy_hash")]
    public string PolicyHash { get; init; } = string.Empty;

    [JsonPropertyName("policy_changed")]
    public bool PolicyChanged { get; init; }

    [JsonPropertyName("state_changed")]
    public bool StateChanged { get; init; }

    [JsonPropertyName("snapshot_dirty")]
    public bool SnapshotDirty { get; init; }
}

/// <summary>
/// Public processing result for a submitted event. reason_codes and actions start empty, so callers
/// can iterate them without null checks when the JSON omits them.
/// </summary>
public sealed class PolicyCoreProcessingResult
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; }

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = string.Empty;

    [JsonPropertyName("accepted")]
    public bool Accepted { get; init; }

    [JsonPropertyName("disposition")]
    public string Disposition { get; init; } = string.Empty;

    [JsonPropertyName("event_id")]
    public string EventId { get; init; } = string.Empty;

    [JsonPropertyName("state_changed")]
    public bool StateChanged { get; init; }

    [JsonPropertyName("snapshot_dirty")]
    public bool SnapshotDirty { get; init; }

    [JsonPropertyName("policy_revision")]
    public long PolicyRevision { get; init; }

    [JsonPropertyName("primary_reason_code")]
    public string PrimaryReasonCode { get; init; } = string.Empty;

    [JsonPropertyName("reason_codes")]
    public List<string> ReasonCodes { get; init; } = new();

    [JsonPropertyName("actions")]
    public List<PolicyCoreActionRequest> Actions { get; init; } = new();
}

/// <summary>
/// One action returned by the core. The identifying strings default to empty, and notification,
/// remaining time, message, path and recheck time are nullable, so each action type fills only the
/// fields it needs.
/// </summary>
public sealed class PolicyCoreActionRequest
{
    [JsonPropertyName("action_id")]
    public string ActionId { get; init; } = string.Empty;

    [JsonPropertyName("action_type")]
    public string ActionType { get; init; } = string.Empty;

    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; init; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; init; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = string.Empty;

    [JsonPropertyName("reason_code")]
    public string ReasonCode { get; init; } = string.Empty;

    [JsonPropertyName("notification_kind")]
    public string? NotificationKind { get; init; }

    [JsonPropertyName("remaining_seconds")]
    public int? RemainingSeconds { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// Starts empty, so an action without process ids yields an empty list rather than null.
    /// </summary>
    [JsonPropertyName("process_ids")]
    public List<int> ProcessIds { get; init; } = new();

    [JsonPropertyName("normalized_path")]
    public string? NormalizedPath { get; init; }

    [JsonPropertyName("recheck_at_utc")]
    public DateTimeOffset? RecheckAtUtc { get; init; }
}

/// <summary>
/// Public status snapshot for one subject, holding one entry per target in the targets list.
/// </summary>
public sealed class PolicyCoreStatusSnapshot
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; }

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = string.Empty;

    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; init; } = string.Empty;

    [JsonPropertyName("generated_at_utc")]
    public DateTimeOffset GeneratedAtUtc { get; init; }

    [JsonPropertyName("policy_revision")]
    public long PolicyRevision { get; init; }

    [JsonPropertyName("targets")]
    public List<PolicyCoreStatusTarget> Targets { get; init; } = new();
}

/// <summary>
/// Per-target status row. usage starts as a new PolicyCoreUsageSummary, and active_runtime_ids
/// starts as an empty list, so neither is null when the JSON omits it.
/// </summary>
public sealed class PolicyCoreStatusTarget
{
    [JsonPropertyName("target_kind")]
    public string TargetKind { get; init; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; init; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = string.Empty;

    [JsonPropertyName("daily_limit_seconds")]
    public int DailyLimitSeconds { get; init; }

    [JsonPropertyName("remaining_seconds")]
    public int RemainingSeconds { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; } = string.Empty;

    [JsonPropertyName("reason_code")]
    public string ReasonCode { get; init; } = string.Empty;

    [JsonPropertyName("active_runtime_count")]
    public int ActiveRuntimeCount { get; init; }

    /// <summary>
    /// Nullable, so an absent or null value leaves it unset instead of defaulting to
    /// DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("temporary_unlock_until")]
    public DateTimeOffset? TemporaryUnlockUntil { get; init; }

    [JsonPropertyName("usage")]
    public PolicyCoreUsageSummary Usage { get; init; } = new();

    [JsonPropertyName("active_runtime_ids")]
    public List<int> ActiveRuntimeIds { get; init; } = new();
}

/// <summary>
/// Groups the billable seconds with three time breakdowns named persisted, live and total. Each
/// breakdown starts as a new instance.
/// </summary>
public sealed class PolicyCoreUsageSummary
{
    [JsonPropertyName("billable_seconds")]
    public int BillableSeconds { get; init; }

    [JsonPropertyName("persisted")]
    public PolicyCoreUsageTimeBreakdown Persisted { get; init; } = new();

    [JsonPropertyName("live")]
    public PolicyCoreUsageTimeBreakdown Live { get; init; } = new();

    [JsonPropertyName("total")]
    public PolicyCoreUsageTimeBreakdown Total { get; init; } = new();
}

/// <summary>
/// Unlike the init-only types in this document, these counters have public setters, so a breakdown
/// can be changed after it is created.
/// </summary>
public sealed class PolicyCoreUsageTimeBreakdown
{
    [JsonPropertyName("foreground_seconds")]
    public int ForegroundSeconds { get; set; }

    [JsonPropertyName("background_seconds")]
    public int BackgroundSeconds { get; set; }

    [JsonPropertyName("idle_seconds")]
    public int IdleSeconds { get; set; }

    [JsonPropertyName("locked_seconds")]
    public int LockedSeconds { get; set; }
}

/// <summary>
/// Snapshot document that is public like the result types but, like the requests, presets
/// schema_version 1 and type "core_snapshot". A new instance therefore serializes with both already
/// set and with every state list empty.
/// </summary>
public sealed class PolicyCoreSnapshotDocument
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; } = 1;

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = "core_snapshot";

    /// <summary>
    /// Nullable, so an instance that is never stamped writes no export time, or a null value,
    /// depending on the serializer options.
    /// </summary>
    [JsonPropertyName("exported_at_utc")]
    public DateTimeOffset? ExportedAtUtc { get; init; }

    [JsonPropertyName("policy_revision")]
    public long PolicyRevision { get; init; }

    [JsonPropertyName("policy_hash")]
    public string PolicyHash { get; init; } = string.Empty;

    [JsonPropertyName("active_processes")]
    public List<PolicyCoreSnapshotActiveProcess> ActiveProcesses { get; init; } = new();

    [JsonPropertyName("active_app_sessions")]
    public List<PolicyCoreSnapshotAppSession> ActiveAppSessions { get; init; } = new();

    [JsonPropertyName("active_group_sessions")]
    public List<PolicyCoreSnapshotGroupSession> ActiveGroupSessions { get; init; } = new();

    [JsonPropertyName("active_screen_sessions")]
    public List<PolicyCoreSnapshotScreenSession> ActiveScreenSessions { get; init; } = new();

    [JsonPropertyName("user_activity")]
    public List<PolicyCoreSnapshotUserActivity> UserActivity { get; init; } = new();

    [JsonPropertyName("locked_subjects")]
    public List<PolicyCoreSnapshotLockedSubject> LockedSubjects { get; init; } = new();

    [JsonPropertyName("usage_buckets")]
    public List<PolicyCoreSnapshotUsageBucket> UsageBuckets { get; init; } = new();

    [JsonPropertyName("warning_state")]
    public List<PolicyCoreSnapshotWarningState> WarningState { get; init; } = new();

    [JsonPropertyName("blocked_state")]
    public List<PolicyCoreSnapshotBlockedState> BlockedState { get; init; } = new();
}

/// <summary>
/// One active process inside a snapshot, with public setters so its fields can be assigned after
/// the object is built.
/// </summary>
public sealed class PolicyCoreSnapshotActiveProcess
{
    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; set; } = string.Empty;

    [JsonPropertyName("subject_id")]
    public string? SubjectId { get; set; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }

    [JsonPropertyName("group_tracking_key")]
    public string? GroupTrackingKey { get; set; }

    [JsonPropertyName("group_display_name")]
    public string? GroupDisplayName { get; set; }

    /// <summary>
    /// app_tracking_key and app_key default to empty strings, while group_tracking_key and
    /// group_display_name are nullable.
    /// </summary>
    [JsonPropertyName("app_tracking_key")]
    public string AppTrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("app_key")]
    public string AppKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("process_id")]
    public int ProcessId { get; set; }

    [JsonPropertyName("raw_process_name")]
    public string? RawProcessName { get; set; }

    [JsonPropertyName("bin_path")]
    public string? BinPath { get; set; }

    /// <summary>
    /// Not nullable, unlike process_started_at_utc in the payloads. If the JSON omits it, the value
    /// is default(DateTimeOffset), which is 0001-01-01 with a zero offset.
    /// </summary>
    [JsonPropertyName("process_started_at_utc")]
    public DateTimeOffset ProcessStartedAtUtc { get; set; }
}
