/*
 * Defines the data shapes the Windows keeper exchanges with a remote service, plus the result and
 * settings objects it hands back to its own code. The internal classes carry JsonPropertyName
 * attributes, so System.Text.Json maps them to fixed wire keys. The usage report uses camelCase
 * keys, while the pairing messages and most of the ingest response use snake_case. The public
 * classes have no JSON attributes and only carry settings, pairing outcomes and report outcomes
 * between callers. Every string and collection member starts non-null, so an object set through
 * only a few initializers still serializes every field.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.DeviceIdentity;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Outgoing usage report. Unset fields serialize with their defaults: empty strings, schema version
/// 1 and the fixed runtime session id.
/// </summary>
internal sealed class KeeperRemoteUsageSnapshotRequest
{
    /// <summary>
    /// Defaults to 0 when the caller sets no sequence.
    /// </summary>
    [JsonPropertyName("reportSequence")]
    public long ReportSequence { get; init; }

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("reportId")]
    public string ReportId { get; init; } = string.Empty;

    [JsonPropertyName("childPlatformId")]
    public string ChildPlatformId { get; init; } = string.Empty;

    [JsonPropertyName("runtimeSessionId")]
    public string RuntimeSessionId { get; init; } = "solletor-keeper";

    [JsonPropertyName("usageDate")]
    public string UsageDate { get; init; } = string.Empty;

    [JsonPropertyName("generatedAt")]
    public string GeneratedAt { get; init; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so a report with no targets sends [] rather than null. The property
    /// is init-only, but the list itself can still be added to after construction.
    /// </summary>
    [JsonPropertyName("targets")]
    public List<KeeperRemoteUsageTargetSnapshot> Targets { get; init; } = new();

    [JsonPropertyName("status")]
    public KeeperRemoteUsageStatusSnapshot Status { get; init; } = new();
}

/// <summary>
/// One usage bucket. The defaults describe a single global target tracked under "solletor-keeper",
/// with every seconds counter at 0.
/// </summary>
internal sealed class KeeperRemoteUsageTargetSnapshot
{
    [JsonPropertyName("targetKind")]
    public string TargetKind { get; init; } = "global";

    [JsonPropertyName("trackingKey")]
    public string TrackingKey { get; init; } = "solletor-keeper";

    [JsonPropertyName("foregroundSeconds")]
    public long ForegroundSeconds { get; init; }

    [JsonPropertyName("backgroundSeconds")]
    public long BackgroundSeconds { get; init; }

    [JsonPropertyName("idleSeconds")]
    public long IdleSeconds { get; init; }

    [JsonPropertyName("lockedSeconds")]
    public long LockedSeconds { get; init; }

    /// <summary>
    /// Set independently of the other counters; nothing here derives it from foreground,
    /// background, idle or locked time.
    /// </summary>
    [JsonPropertyName("billableSeconds")]
    public long BillableSeconds { get; init; }
}

/// <summary>
/// ActiveForegroundProcess is the only nullable member here, so it stays null when not set. The
/// lists and the remaining-time object default to empty instances.
/// </summary>
internal sealed class KeeperRemoteUsageStatusSnapshot
{
    [JsonPropertyName("activeForegroundProcess")]
    public KeeperRemoteForegroundProcess? ActiveForegroundProcess { get; init; }

    [JsonPropertyName("activeTargets")]
    public List<KeeperRemoteStatusActivity> ActiveTargets { get; init; } = new();

    [JsonPropertyName("warnings")]
    public List<KeeperRemoteWarningPayload> Warnings { get; init; } = new();

    [JsonPropertyName("blockedTargets")]
    public List<KeeperRemoteBlockedTarget> BlockedTargets { get; init; } = new();

    /// <summary>
    /// Nests the contract-level state payload under remainingTimeSnapshot.keeperStatus in the JSON.
    /// </summary>
    [JsonPropertyName("remainingTimeSnapshot")]
    public KeeperRemoteRemainingStatusSnapshot RemainingTimeSnapshot { get; init; } = new();
}

internal sealed class KeeperRemoteForegroundProcess
{
    [JsonPropertyName("source")]
    public string Source { get; init; } = "solletor_keeper";
}

internal sealed class KeeperRemoteStatusActivity
{
    [JsonPropertyName("source")]
    public string Source { get; init; } = "solletor_keeper";

    [JsonPropertyName("eventKind")]
    public string EventKind { get; init; } = string.Empty;

    [JsonPropertyName("severity")]
    public string Severity { get; init; } = string.Empty;
}

internal sealed class KeeperRemoteBlockedTarget
{
    [JsonPropertyName("source")]
    public string Source { get; init; } = "solletor_keeper";
}

internal sealed class KeeperRemoteRemainingStatusSnapshot
{
    [JsonPropertyName("keeperStatus")]
    public KeeperRemoteStatePayload KeeperStatus { get; init; } = new();
}

/// <summary>
/// Server reply to a usage report, mixing snake_case keys with a camelCase reportId. The keys must
/// match exactly, because a key the server does not send leaves the property at its default, such
/// as false, 0 or an empty string.
/// </summary>
internal sealed class KeeperRemoteUsageIngestResponse
{
    [JsonPropertyName("accepted")]
    public bool Accepted { get; init; }

    /// <summary>
    /// Both flags default to false when absent, so an empty reply reads as neither accepted nor
    /// duplicate.
    /// </summary>
    [JsonPropertyName("duplicate")]
    public bool Duplicate { get; init; }

    [JsonPropertyName("projected_target_count")]
    public int ProjectedTargetCount { get; init; }

    [JsonPropertyName("latest_status_updated")]
    public bool LatestStatusUpdated { get; init; }

    [JsonPropertyName("reportId")]
    public string ReportId { get; init; } = string.Empty;
}

/// <summary>
/// Pairing claim. Only PairingCode is non-nullable and starts as an empty string; the device
/// details stay null unless supplied.
/// </summary>
internal sealed class KeeperRemotePairClaimRequest
{
    [JsonPropertyName("pairing_code")]
    public string PairingCode { get; init; } = string.Empty;

    [JsonPropertyName("device_platform")]
    public string? DevicePlatform { get; init; }

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; init; }

    [JsonPropertyName("machine_name")]
    public string? MachineName { get; init; }

    [JsonPropertyName("device_fingerprint")]
    public string? DeviceFingerprint { get; init; }

    [JsonPropertyName("public_key_pem")]
    public string? PublicKeyPem { get; init; }
}

/// <summary>
/// Returned for a claim. The claim token is what a later status check needs to identify the pending
/// pairing.
/// </summary>
internal sealed class KeeperRemotePairClaimResponse
{
    [JsonPropertyName("claim_token")]
    public string ClaimToken { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;
}

/// <summary>
/// Pairing status reply. The id, token and expiry fields are nullable, so a missing key yields null
/// and can be told apart from an empty string or a zero lifetime.
/// </summary>
internal sealed class KeeperRemotePairStatusResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }

    /// <summary>
    /// Token lifetimes arrive as second counts, not timestamps. Turning them into an expiry time
    /// means adding them to the time the reply was received.
    /// </summary>
    [JsonPropertyName("access_token_expires_in_seconds")]
    public long? AccessTokenExpiresInSeconds { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    [JsonPropertyName("refresh_token_expires_in_seconds")]
    public long? RefreshTokenExpiresInSeconds { get; init; }

    [JsonPropertyName("child_id")]
    public string? ChildId { get; init; }

    [JsonPropertyName("child_name")]
    public string? ChildName { get; init; }
}

/// <summary>
/// Plain settings snapshot with no JSON mapping.
/// </summary>
public sealed class KeeperRemoteSettingsSnapshot
{
    public string ApiBaseUrl { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public string ParentEmail { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    public string PublicKeyPem { get; init; } = string.Empty;
    public IReadOnlyList<string> ChildWindowsSids { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string> ChildNicknames { get; init; } =
        new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> ChildLinks { get; init; } =
        new Dictionary<string, string>();
    public string LastReportStatus { get; init; } = string.Empty;
    public string LastReportError { get; init; } = string.Empty;
    public DateTimeOffset? LastReportAtUtc { get; init; }
    /// <summary>
    /// IsEnrolled requires everything IsPaired does, plus at least one child SID, so enrolled
    /// always implies paired. For example, with Enabled true, a URL and a DeviceId but zero SIDs,
    /// IsPaired is true and IsEnrolled is false. A whitespace-only URL or DeviceId counts as
    /// missing for both.
    /// </summary>
    public bool IsEnrolled => Enabled && !string.IsNullOrWhiteSpace(ApiBaseUrl) &&
                              !string.IsNullOrWhiteSpace(DeviceId) && ChildWindowsSids.Count > 0;
    public bool IsPaired => Enabled && !string.IsNullOrWhiteSpace(ApiBaseUrl) &&
                            !string.IsNullOrWhiteSpace(DeviceId);
}

public sealed class KeeperRemoteParentAccountResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed class KeeperRemoteEnrollmentResult
{
    public bool Succeeded { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

public sealed class KeeperRemoteBindResult
{
    public bool Succeeded { get; init; }
    /// <summary>
    /// The default map matches SID keys ignoring case. An initializer that supplies its own
    /// dictionary replaces this comparer with whatever that dictionary uses.
    /// </summary>
    public IReadOnlyDictionary<string, string> ChildIdsBySid { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// One finding paired with the keeper areas it touches and the repair actions defined for it. Both
/// lists default to empty arrays.
/// </summary>
public sealed class KeeperRepairPlanItem
{
    public string FindingId { get; init; } = string.Empty;
    public FindingSeverity Severity { get; init; }
    public FindingCategory Category { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<KeeperRepairArea> Areas { get; init; } = Array.Empty<KeeperRepairArea>();
    public IReadOnlyList<RepairActionDefinition> Repairs { get; init; } =
        Array.Empty<RepairActionDefinition>();
}

/// <summary>
/// The defaults describe a healthy keeper_status event from solletor_keeper with no violation and
/// no repair. A caller overrides only the fields that differ.
/// </summary>
public sealed class KeeperRemoteStatusReport
{
    public string EventKind { get; init; } = "keeper_status";
    public string Severity { get; init; } = "healthy";
    public string Summary { get; init; } = string.Empty;
    public string Source { get; init; } = "solletor_keeper";
    public bool ViolationDetected { get; init; }
    public bool AutoRepairAttempted { get; init; }
    public bool AutoRepairSucceeded { get; init; }
    public IReadOnlyDictionary<string, string> Details { get; init; } =
        new Dictionary<string, string>();
    public IReadOnlyList<string> AffectedFiles { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Skipped is separate from Succeeded, so a report that was not sent can be told apart from one
/// that failed.
/// </summary>
public sealed class KeeperRemoteReportResult
{
    public bool Succeeded { get; init; }
    public bool Skipped { get; init; }
    public int ReportedChildCount { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed class KeeperRemotePairStatusResult
{
    public bool Succeeded { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? DeviceId { get; init; }
    public string? ChildId { get; init; }
    public string? ChildName { get; init; }
    /// <summary>
    /// Both checks ignore case, so "Approved" counts as approved. Any other status, including an
    /// empty one, makes both IsApproved and IsExpired false.
    /// </summary>
    public bool IsApproved => string.Equals(Status, "approved", StringComparison.OrdinalIgnoreCase);
    public bool IsExpired => string.Equals(Status, "expired", StringComparison.OrdinalIgnoreCase);
}
