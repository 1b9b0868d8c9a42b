/*
 * Defines JSON shapes for a policy-core snapshot and its replies. Each property is bound to a
 * snake_case name through JsonPropertyName, so System.Text.Json reads and writes them under those
 * names. The session, activity, lock, usage, warning and blocked records each carry a
 * subject_platform_id. Several also add a tracking_key, and the usage, warning and blocked records
 * add a usage_date string. The import result and error types are internal, and none of these
 * classes hold any logic.
 */
using System.Text.Json.Serialization;
using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// An app session keyed by subject and tracking key. ActiveSinceUtc is non-nullable, so it keeps
/// DateTimeOffset's default when the JSON omits it, while the two later timestamps stay null until
/// set.
/// </summary>
public sealed class PolicyCoreSnapshotAppSession
{
    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("active_since_utc")]
    public DateTimeOffset ActiveSinceUtc { get; set; }

    [JsonPropertyName("last_known_active_utc")]
    public DateTimeOffset? LastKnownActiveUtc { get; set; }

    [JsonPropertyName("last_accounted_utc")]
    public DateTimeOffset? LastAccountedUtc { get; set; }
}

/// <summary>
/// Has the same timing fields as the app session but no tracking key or display name, so it is
/// identified by subject alone.
/// </summary>
public sealed class PolicyCoreSnapshotScreenSession
{
    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; set; } = string.Empty;

    [JsonPropertyName("active_since_utc")]
    public DateTimeOffset ActiveSinceUtc { get; set; }

    [JsonPropertyName("last_known_active_utc")]
    public DateTimeOffset? LastKnownActiveUtc { get; set; }

    [JsonPropertyName("last_accounted_utc")]
    public DateTimeOffset? LastAccountedUtc { get; set; }
}

/// <summary>
/// Has the same fields and JSON names as the app session type.
/// </summary>
public sealed class PolicyCoreSnapshotGroupSession
{
    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("active_since_utc")]
    public DateTimeOffset ActiveSinceUtc { get; set; }

    [JsonPropertyName("last_known_active_utc")]
    public DateTimeOffset? LastKnownActiveUtc { get; set; }

    [JsonPropertyName("last_accounted_utc")]
    public DateTimeOffset? LastAccountedUtc { get; set; }
}

/// <summary>
/// Both fields are nullable, so a subject can be present with no known foreground process and no
/// idle start.
/// </summary>
public sealed class PolicyCoreSnapshotUserActivity
{
    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; set; } = string.Empty;

    [JsonPropertyName("foreground_process_id")]
    public int? ForegroundProcessId { get; set; }

    [JsonPropertyName("idle_started_at_utc")]
    public DateTimeOffset? IdleStartedAtUtc { get; set; }
}

public sealed class PolicyCoreSnapshotLockedSubject
{
    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; set; } = string.Empty;

    [JsonPropertyName("locked_at_utc")]
    public DateTimeOffset LockedAtUtc { get; set; }
}

/// <summary>
/// UsageDate is kept as a plain string, so its format is whatever the JSON carries. Usage starts as
/// a new instance, so it is not null unless JSON explicitly sets it so.
/// </summary>
public sealed class PolicyCoreSnapshotUsageBucket
{
    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("usage_date")]
    public string UsageDate { get; set; } = string.Empty;

    [JsonPropertyName("usage")]
    public PolicyCoreUsageTimeBreakdown Usage { get; set; } = new();
}

/// <summary>
/// ThresholdSeconds is an int count of seconds, keyed by subject, tracking key and usage date like
/// the usage bucket.
/// </summary>
public sealed class PolicyCoreSnapshotWarningState
{
    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("usage_date")]
    public string UsageDate { get; set; } = string.Empty;

    [JsonPropertyName("threshold_seconds")]
    public int ThresholdSeconds { get; set; }
}

/// <summary>
/// Identifies only a subject, tracking key and usage date; it carries no time or threshold.
/// </summary>
public sealed class PolicyCoreSnapshotBlockedState
{
    [JsonPropertyName("subject_platform_id")]
    public string SubjectPlatformId { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("usage_date")]
    public string UsageDate { get; set; } = string.Empty;
}

/// <summary>
/// Init-only, so values come from deserialization or an object initializer. The two restored counts
/// report how many active processes and usage buckets were taken in.
/// </summary>
internal sealed class PolicyCoreSnapshotImportResult
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; }

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = string.Empty;

    [JsonPropertyName("accepted")]
    public bool Accepted { get; init; }

    [JsonPropertyName("state_changed")]
    public bool StateChanged { get; init; }

    [JsonPropertyName("policy_revision")]
    public long PolicyRevision { get; init; }

    [JsonPropertyName("restored_active_process_count")]
    public int RestoredActiveProcessCount { get; init; }

    [JsonPropertyName("restored_usage_bucket_count")]
    public int RestoredUsageBucketCount { get; init; }
}

/// <summary>
/// Retryable is a plain flag beside ErrorCode and Message; the type does no checking of its own.
/// </summary>
internal sealed class PolicyCoreError
{
    [JsonPropertyName("schema_version")]
    public uint SchemaVersion { get; init; }

    [JsonPropertyName("type")]
    public string TypeName { get; init; } = string.Empty;

    [JsonPropertyName("error_code")]
    public string ErrorCode { get; init; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    [JsonPropertyName("retryable")]
    public bool Retryable { get; init; }
}
