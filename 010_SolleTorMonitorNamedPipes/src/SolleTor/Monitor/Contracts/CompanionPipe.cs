/*
 * Defines the data exchanged over the companion pipe: two constants, the request record, the
 * response record and the records nested in it. Every serialized property carries a snake_case
 * JsonPropertyName, which the source-generated context in CompanionPipeProtocol uses to read
 * replies. Requests and responses are written by hand there under the same key names. Property
 * initializers give the value a record takes when the JSON omits a field or a caller does not set
 * it, and NoResponse builds the fallback reply the pipe methods return.
 */
using System.Text.Json.Serialization;

namespace SolleTor.Monitor.Contracts;

/// <summary>
/// Shared defaults for the pipe client methods.
/// </summary>
public static class CompanionPipeConstants
{
    /// <summary>
    /// Default connect timeout for every pipe call in CompanionPipeProtocol; after the
    /// one-millisecond reduction it is sent as response_timeout_ms 249.
    /// </summary>
    public const int DefaultWakeTimeoutMs = 250;

    /// <summary>
    /// Plain-text line that CreateWakeCommand turns into a newline-terminated command.
    /// </summary>
    public const string LegacyWakeProtocolLine =
        "SOLLETOR_COMPANION_AW_REQUEST v1";
}

/// <summary>
/// Filled by the CompanionPipeProtocol send methods and written field by field by
/// CreateRequestBytes; each method sets only the fields its mode uses.
/// </summary>
public sealed record CompanionPipeRequest
{
    /// <summary>
    /// Selects the request kind; the send methods use "checkpoint", "control_write", "control_path"
    /// and "platform_state", while the wake requests write "wake" or "silent" directly.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; init; } = string.Empty;

    [JsonPropertyName("service_name")]
    public string? ServiceName { get; init; }

    [JsonPropertyName("relative_root_path")]
    public string RelativeRootPath { get; init; } = string.Empty;

    [JsonPropertyName("gap_min_value")]
    public int GapMinValue { get; init; }

    [JsonPropertyName("gap_unit")]
    public string GapUnit { get; init; } = string.Empty;

    [JsonPropertyName("start_at_utc")]
    public DateTimeOffset StartAtUtc { get; init; }

    /// <summary>
    /// Optional; null keeps reported_at_utc out of the written request.
    /// </summary>
    [JsonPropertyName("reported_at_utc")]
    public DateTimeOffset? ReportedAtUtc { get; init; }

    [JsonPropertyName("lock_summary_seal")]
    public string? LockSummarySeal { get; init; }

    /// <summary>
    /// Null and empty lists are both left out of the written request.
    /// </summary>
    [JsonPropertyName("process_close_commands")]
    public List<CompanionProcessCloseCommand>? ProcessCloseCommands { get; init; }

    [JsonPropertyName("executable_override_candidates")]
    public List<CompanionExecutableOverrideCandidate>? ExecutableOverrideCandidates { get; init; }

    [JsonPropertyName("acknowledge_path_policy_diagnostic_id")]
    public string? AcknowledgePathPolicyDiagnosticId { get; init; }

    [JsonPropertyName("request_vpn_recovery")]
    public string? RequestVpnRecovery { get; init; }

    [JsonPropertyName("grant_path_permissions")]
    public List<CompanionPathPermissionGrantCommand>? GrantPathPermissions { get; init; }

    [JsonPropertyName("caspt_executables")]
    public List<CompanionCasptExecutableCommand>? CasptExecutables { get; init; }

    [JsonPropertyName("per_app_limits")]
    public List<CompanionPerAppLimitCommand>? PerAppLimits { get; init; }

    [JsonPropertyName("clear_per_app_limits")]
    public List<CompanionPerAppLimitCommand>? ClearPerAppLimits { get; init; }

    /// <summary>
    /// The 65_536 defaults match the fallback in CreateRequestBytes, which also clamps any value
    /// into the range 1 to 524288.
    /// </summary>
    [JsonPropertyName("max_request_bytes")]
    public int MaxRequestBytes { get; init; } = 65_536;

    [JsonPropertyName("max_response_bytes")]
    public int MaxResponseBytes { get; init; } = 65_536;

    /// <summary>
    /// 0 by default, which tells CreateRequestBytes to derive the value from the call's timeoutMs.
    /// </summary>
    [JsonPropertyName("response_timeout_ms")]
    public int ResponseTimeoutMs { get; init; }
}

/// <summary>
/// One quota entry per watched app in a response, with the time usage becomes available and the
/// remaining milliseconds.
/// </summary>
public sealed record CompanionQuotaStatus
{
    [JsonPropertyName("watched_app")]
    public string WatchedApp { get; init; } = string.Empty;

    [JsonPropertyName("gap_needed")]
    public DateTimeOffset GapNeeded { get; init; }

    [JsonPropertyName("usage_available_at_utc")]
    public DateTimeOffset UsageAvailableAtUtc { get; init; }

    [JsonPropertyName("is_ready")]
    public bool IsReady { get; init; }

    [JsonPropertyName("remaining_ms")]
    public long RemainingMs { get; init; }

    /// <summary>
    /// Optional; SerializeResponse leaves out both detection fields when null or whitespace.
    /// </summary>
    [JsonPropertyName("detection_source")]
    public string? DetectionSource { get; init; }

    [JsonPropertyName("detection_status")]
    public string? DetectionStatus { get; init; }
}

public sealed record CompanionNotification
{
    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    [JsonPropertyName("watched_app")]
    public string WatchedApp { get; init; } = string.Empty;

    [JsonPropertyName("dispatched_at_utc")]
    public DateTimeOffset DispatchedAtUtc { get; init; }
}

/// <summary>
/// Per-app state carried in a response. Each enum-typed field defaults to a named member and each
/// status code to a fixed number, and these apply when the JSON omits that field.
/// </summary>
public sealed record CompanionWatchedApp
{
    [JsonPropertyName("watched_app")]
    public string WatchedApp { get; init; } = string.Empty;

    [JsonPropertyName("last_used_at_utc")]
    public DateTimeOffset? LastUsedAtUtc { get; init; }

    [JsonPropertyName("is_unknown")]
    public bool IsUnknown { get; init; }

    [JsonPropertyName("is_distracting")]
    public bool IsDistracting { get; init; }

    [JsonPropertyName("usage_visibility")]
    public CompanionUsageVisibility UsageVisibility { get; init; }
        = CompanionUsageVisibility.Unknown;

    [JsonPropertyName("visibility_status_code")]
    public int VisibilityStatusCode { get; init; } = 241100;

    [JsonPropertyName("classification_status")]
    public CompanionClassificationStatus ClassificationStatus { get; init; }
        = CompanionClassificationStatus.Monitoring;

    [JsonPropertyName("lifecycle_state")] public CompanionAppLifecycleState LifecycleState { get; init; } =
        CompanionAppLifecycleState.PendingProcessDiscovery;
    [JsonPropertyName("lifecycle_status_code")] public int LifecycleStatusCode { get; init; } = 241300;
    [JsonPropertyName("reconciliation_state")] public CompanionReconciliationState ReconciliationState { get; init; } =
        CompanionReconciliationState.Idle;
    [JsonPropertyName("reconciliation_status_code")] public int ReconciliationStatusCode { get; init; } = 241400;
    [JsonPropertyName("platform_state")] public CompanionPlatformState PlatformState { get; init; } =
        CompanionPlatformState.Permission;
    [JsonPropertyName("platform_status_code")] public int PlatformStatusCode { get; init; } = 241500;
    [JsonPropertyName("platform_next_poll_at_utc")] public DateTimeOffset? PlatformNextPollAtUtc { get; init; }
    [JsonPropertyName("action")] public CompanionAction Action { get; init; } = CompanionAction.None;
    [JsonPropertyName("action_status_code")] public int ActionStatusCode { get; init; } = 241600;
    [JsonPropertyName("degradation_state")] public CompanionDegradationState DegradationState { get; init; } =
        CompanionDegradationState.None;
    [JsonPropertyName("degradation_status_code")] public int DegradationStatusCode { get; init; } = 241700;
    [JsonPropertyName("low_battery_advisory")] public bool LowBatteryAdvisory { get; init; }
    /// <summary>
    /// Nullable decimal; SerializeResponse writes it through a double conversion, and null as JSON
    /// null.
    /// </summary>
    [JsonPropertyName("remaining_seconds")] public decimal? RemainingSeconds { get; init; }
    [JsonPropertyName("limit_mode")] public CompanionLimitMode LimitMode { get; init; } = CompanionLimitMode.Hard;
}

/// <summary>
/// Path permission request in a response, carrying the target, execute-as and caller identity.
/// Beyond the grant command's fields it has slot_identity, slot_resolved_path, state and
/// generated_at_utc, and here allowed_root and system_root are not nullable.
/// </summary>
public sealed record CompanionPathPermissionRequest
{
    [JsonPropertyName("package_name")]
    public string PackageName { get; init; } = string.Empty;

    [JsonPropertyName("user_id")]
    public int UserId { get; init; }

    [JsonPropertyName("requested_path")]
    public string RequestedPath { get; init; } = string.Empty;

    [JsonPropertyName("slot_identity")]
    public string SlotIdentity { get; init; } = string.Empty;

    [JsonPropertyName("slot_resolved_path")]
    public string SlotResolvedPath { get; init; } = string.Empty;

    [JsonPropertyName("target_full_path")]
    public string TargetFullPath { get; init; } = string.Empty;

    [JsonPropertyName("allowed_root")]
    public string AllowedRoot { get; init; } = string.Empty;

    [JsonPropertyName("system_root")]
    public string SystemRoot { get; init; } = string.Empty;

    [JsonPropertyName("execute_as_package_name")]
    public string ExecuteAsPackageName { get; init; } = string.Empty;

    [JsonPropertyName("execute_as_user_id")]
    public int ExecuteAsUserId { get; init; }

    [JsonPropertyName("execute_as_uid")]
    public int ExecuteAsUid { get; init; }

    [JsonPropertyName("default_user_target")]
    public bool DefaultUserTarget { get; init; }

    [JsonPropertyName("request_key")]
    public string RequestKey { get; init; } = string.Empty;

    /// <summary>
    /// The caller-side strings are nullable; SerializeResponse writes a null as JSON null rather
    /// than leaving the key out.
    /// </summary>
    [JsonPropertyName("attribution_source")]
    public string? AttributionSource { get; init; }

    [JsonPropertyName("caller_package_name")]
    public string? CallerPackageName { get; init; }

    [JsonPropertyName("caller_user_id")]
    public int CallerUserId { get; init; }

    [JsonPropertyName("caller_uid")]
    public int CallerUid { get; init; }

    [JsonPropertyName("caller_pid")]
    public int CallerPid { get; init; }

    [JsonPropertyName("caller_binding_token")]
    public string? CallerBindingToken { get; init; }

    [JsonPropertyName("caller_component_set")]
    public string? CallerComponentSet { get; init; }

    [JsonPropertyName("state")]
    public string State { get; init; } = string.Empty;

    [JsonPropertyName("generated_at_utc")]
    public DateTimeOffset GeneratedAtUtc { get; init; }
}

/// <summary>
/// App entry keyed by slot_key; last_launched_at_utc may be null, and state and evidence_status are
/// free strings, not enums.
/// </summary>
public sealed record CompanionUnknownAppCandidate
{
    [JsonPropertyName("slot_key")]
    public string SlotKey { get; init; } = string.Empty;

    [JsonPropertyName("package_name")]
    public string PackageName { get; init; } = string.Empty;

    [JsonPropertyName("app_label")]
    public string AppLabel { get; init; } = string.Empty;

    [JsonPropertyName("last_launched_at_utc")]
    public DateTimeOffset? LastLaunchedAtUtc { get; init; }

    [JsonPropertyName("evidence_status")]
    public string EvidenceStatus { get; init; } = string.Empty;

    [JsonPropertyName("state")]
    public string State { get; init; } = string.Empty;

    [JsonPropertyName("discovered_at_utc")]
    public DateTimeOffset DiscoveredAtUtc { get; init; }
}

/// <summary>
/// App entry with a category and an approval time, keyed by slot_key like the candidate entries.
/// </summary>
public sealed record CompanionApprovedApp
{
    [JsonPropertyName("slot_key")]
    public string SlotKey { get; init; } = string.Empty;

    [JsonPropertyName("package_name")]
    public string PackageName { get; init; } = string.Empty;

    [JsonPropertyName("app_label")]
    public string AppLabel { get; init; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; init; } = string.Empty;

    [JsonPropertyName("approved_at_utc")]
    public DateTimeOffset ApprovedAtUtc { get; init; }
}

/// <summary>
/// Optional in a response; SerializeResponse writes the action as its lower-cased enum name.
/// </summary>
public sealed record CompanionDeviceLockCommand
{
    [JsonPropertyName("action")]
    public CompanionDeviceLockAction Action { get; init; }

    [JsonPropertyName("issued_at")]
    public DateTimeOffset IssuedAt { get; init; }
}

/// <summary>
/// Used both in control_write requests and in responses; on both paths serial is a long written as
/// a JSON string.
/// </summary>
public sealed record CompanionProcessCloseCommand
{
    [JsonPropertyName("batch_id")]
    public string BatchId { get; init; } = string.Empty;

    [JsonPropertyName("serial")]
    public long Serial { get; init; }

    [JsonPropertyName("package_name")]
    public string PackageName { get; init; } = string.Empty;

    [JsonPropertyName("issued_at")]
    public DateTimeOffset IssuedAt { get; init; }
}

/// <summary>
/// Candidate sent with control_write. PermissionCompatibilityGate defaults to "pass" and Material
/// to 2, and these apply whenever a caller leaves them unset.
/// </summary>
public sealed record CompanionExecutableOverrideCandidate
{
    [JsonPropertyName("package_name")]
    public string PackageName { get; init; } = string.Empty;

    [JsonPropertyName("user_id")]
    public int UserId { get; init; }

    [JsonPropertyName("candidate_sha256")]
    public string CandidateSha256 { get; init; } = string.Empty;

    [JsonPropertyName("abi_compatibility_code")]
    public int AbiCompatibilityCode { get; init; }

    [JsonPropertyName("permission_compatibility_gate")]
    public string PermissionCompatibilityGate { get; init; } = "pass";

    [JsonPropertyName("certificate_fingerprint")]
    public string CertificateFingerprint { get; init; } = string.Empty;

    [JsonPropertyName("candidate_version_code")]
    public long CandidateVersionCode { get; init; }

    [JsonPropertyName("candidate_debuggable")]
    public bool CandidateDebuggable { get; init; }

    [JsonPropertyName("candidate_adb_installable")]
    public bool CandidateAdbInstallable { get; init; }

    [JsonPropertyName("replacement_source")]
    public string ReplacementSource { get; init; } = string.Empty;

    [JsonPropertyName("material")]
    public int Material { get; init; } = 2;

    [JsonPropertyName("requested_at")]
    public DateTimeOffset RequestedAt { get; init; }
}

/// <summary>
/// Grant command sent with control_write; unlike the request type in responses, AllowedRoot and
/// SystemRoot are nullable here.
/// </summary>
public sealed record CompanionPathPermissionGrantCommand
{
    [JsonPropertyName("package_name")]
    public string PackageName { get; init; } = string.Empty;

    [JsonPropertyName("user_id")]
    public int UserId { get; init; }

    [JsonPropertyName("requested_path")]
    public string RequestedPath { get; init; } = string.Empty;

    [JsonPropertyName("target_full_path")]
    public string TargetFullPath { get; init; } = string.Empty;

    [JsonPropertyName("allowed_root")]
    public string? AllowedRoot { get; init; }

    [JsonPropertyName("system_root")]
    public string? SystemRoot { get; init; }

    [JsonPropertyName("execute_as_package_name")]
    public string ExecuteAsPackageName { get; init; } = string.Empty;

    [JsonPropertyName("execute_as_user_id")]
    public int ExecuteAsUserId { get; init; }

    [JsonPropertyName("execute_as_uid")]
    public int ExecuteAsUid { get; init; }

    [JsonPropertyName("default_user_target")]
    public bool DefaultUserTarget { get; init; }

    [JsonPropertyName("request_key")]
    public string RequestKey { get; init; } = string.Empty;

    [JsonPropertyName("attribution_source")]
    public string? AttributionSource { get; init; }

    [JsonPropertyName("caller_package_name")]
    public string? CallerPackageName { get; init; }

    [JsonPropertyName("caller_user_id")]
    public int CallerUserId { get; init; }

    [JsonPropertyName("caller_uid")]
    public int CallerUid { get; init; }

    [JsonPropertyName("caller_pid")]
    public int CallerPid { get; init; }

    [JsonPropertyName("caller_binding_token")]
    public string? CallerBindingToken { get; init; }

    [JsonPropertyName("caller_component_set")]
    public string? CallerComponentSet { get; init; }
}

public sealed record CompanionCasptExecutableCommand
{
    [JsonPropertyName("package_name")]
    public string PackageName { get; init; } = string.Empty;

    [JsonPropertyName("user_id")]
    public int UserId { get; init; }

    [JsonPropertyName("application_id")]
    public string ApplicationId { get; init; } = string.Empty;

    [JsonPropertyName("fingerprint")]
    public int Fingerprint { get; init; }

    [JsonPropertyName("version_code")]
    public long VersionCode { get; init; }

    [JsonPropertyName("sdk_band")]
    public int SdkBand { get; init; }

    [JsonPropertyName("abi")]
    public int Abi { get; init; }

    [JsonPropertyName("debuggable")]
    public bool Debuggable { get; init; }

    [JsonPropertyName("adb_installable")]
    public bool AdbInstallable { get; init; }

    /// <summary>
    /// Defaults to "inactive" when a caller does not set it.
    /// </summary>
    [JsonPropertyName("security_state")]
    public string SecurityState { get; init; } = "inactive";

    [JsonPropertyName("requested_at")]
    public DateTimeOffset RequestedAt { get; init; }
}

/// <summary>
/// Result block in a response: LastAttemptAt is always present, LastSuccessAt and LastFailureAt
/// stay null until set, and AcknowledgedLockSummarySeal carries a seal string or null.
/// </summary>
public sealed record CompanionControlResult
{
    [JsonPropertyName("last_attempt_at")]
    public DateTimeOffset LastAttemptAt { get; init; }

    [JsonPropertyName("last_success_at")]
    public DateTimeOffset? LastSuccessAt { get; init; }

    [JsonPropertyName("last_failure_at")]
    public DateTimeOffset? LastFailureAt { get; init; }

    [JsonPropertyName("acknowledged_lock_summary_seal")]
    public string? AcknowledgedLockSummarySeal { get; init; }
}

/// <summary>
/// Web verdict in a response; Verdict defaults to Unknown, and Reason and Explanation default to
/// None when the JSON omits them.
/// </summary>
public sealed record CompanionWebVerdict
{
    [JsonPropertyName("seal_hex")]
    public string SealHex { get; init; } = string.Empty;

    [JsonPropertyName("verdict")]
    public CompanionWebVerdictKind Verdict { get; init; }
        = CompanionWebVerdictKind.Unknown;

    [JsonPropertyName("generated_at_ms")]
    public long GeneratedAtMs { get; init; }

    [JsonPropertyName("ttl_ms")]
    public long TtlMs { get; init; }

    [JsonPropertyName("domain_hmac_hex")]
    public string DomainHmacHex { get; init; } = string.Empty;

    [JsonPropertyName("rule_version")]
    public int RuleVersion { get; init; }

    [JsonPropertyName("category")]
    public string? Category { get; init; }

    [JsonPropertyName("safe_search_required")]
    public bool SafeSearchRequired { get; init; }

    [JsonPropertyName("reason")]
    public CompanionWebVerdictReason Reason { get; init; }
        = CompanionWebVerdictReason.None;

    [JsonPropertyName("explanation")]
    public CompanionWebVerdictExplanation Explanation { get; init; }
        = CompanionWebVerdictExplanation.None;
}

public sealed record CompanionGuidanceMessage
{
    [JsonPropertyName("message_id")]
    public long MessageId { get; init; }

    /// <summary>
    /// Defaults to Info when the JSON omits the level.
    /// </summary>
    [JsonPropertyName("level")]
    public CompanionGuidanceLevel Level { get; init; } = CompanionGuidanceLevel.Info;

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    [JsonPropertyName("recorded_at_utc")]
    public DateTimeOffset RecordedAtUtc { get; init; }
}

/// <summary>
/// Reply record, produced by deserializing the companion's JSON or by NoResponse(). Every list
/// property starts empty, so a reply that omits an array still deserializes with an empty list, and
/// SerializeResponse can iterate each list without a null check.
/// </summary>
public sealed record CompanionPipeResponse
{
    [JsonPropertyName("service_name")]
    public string? ServiceName { get; init; }

    [JsonPropertyName("service_status")]
    public string? ServiceStatus { get; init; }

    [JsonPropertyName("statuses")]
    public List<CompanionQuotaStatus> Statuses { get; init; } = [];

    [JsonPropertyName("notifications")]
    public List<CompanionNotification> Notifications { get; init; } = [];

    [JsonPropertyName("watched_apps")]
    public List<CompanionWatchedApp> WatchedApps { get; init; } = [];

    [JsonPropertyName("path_permission_requests")]
    public List<CompanionPathPermissionRequest> PathPermissionRequests { get; init; } = [];

    [JsonPropertyName("unknown_app_candidates")]
    public List<CompanionUnknownAppCandidate> UnknownAppCandidates { get; init; } = [];

    [JsonPropertyName("approved_apps")]
    public List<CompanionApprovedApp> ApprovedApps { get; init; } = [];

    [JsonPropertyName("device_lock_command")]
    public CompanionDeviceLockCommand? DeviceLockCommand { get; init; }

    [JsonPropertyName("process_close_commands")]
    public List<CompanionProcessCloseCommand> ProcessCloseCommands { get; init; } = [];

    [JsonPropertyName("control_result")]
    public CompanionControlResult? ControlResult { get; init; }

    [JsonPropertyName("web_verdicts")]
    public List<CompanionWebVerdict> WebVerdicts { get; init; } = [];

    [JsonPropertyName("guidance_messages")]
    public List<CompanionGuidanceMessage> GuidanceMessages { get; init; } = [];

    /// <summary>
    /// Time the response was produced; NoResponse() sets it to the current UTC time.
    /// </summary>
    [JsonPropertyName("generated_at_utc")]
    public DateTimeOffset GeneratedAtUtc { get; init; }

    /// <summary>
    /// Null on a normal reply; "no_response" when the client could not obtain or read one.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// Fallback result that the pipe methods return for an empty, broken or unparsable reply, and
    /// that DeserializeResponse returns for a JSON null.
    /// </summary>
    public static CompanionPipeResponse NoResponse() =>
        new()
        {
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            Error = "no_response"
        };
}
