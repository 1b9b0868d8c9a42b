using System.Collections.Generic;
using System.Text.Json.Serialization;
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

// Mirrors cmd/keeper-windows/internal/remote/auth.go.
public sealed record KeeperRemoteParentLoginRequest(
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("password")] string? Password);

/// <summary>
/// Signup carries the same email and password pair as login plus both name parts; every member is
/// nullable, so with the context's WhenWritingNull option a missing name or email is left out of
/// the body rather than sent as JSON null.
/// </summary>
public sealed record KeeperRemoteParentSignupRequest(
    [property: JsonPropertyName("first_name")] string? FirstName,
    [property: JsonPropertyName("last_name")] string? LastName,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("password")] string? Password);

// Posted to `/v1/legal/assent` after the family has authenticated and
// chosen a guardian adult. The two version strings must match
// the active `GET /v1/legal/consent` snapshot or the remote rejects with
// `ErrAssentMismatch`.
public sealed record KeeperRemoteLegalAssentRequest(
    [property: JsonPropertyName("terms_version")] string? TermsVersion,
    [property: JsonPropertyName("privacy_version")] string? PrivacyVersion);

// `token` carries the family access token in the parent-auth response
// (matches `httpParentAuthResponse.Token` in cmd/keeper-windows/internal/
// remote/auth.go and the remote `AccessToken.Value` JSON tag in
// internal/auth/auth.go).
public sealed record KeeperRemoteParentAuthResponse(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("family_id")] string FamilyId,
    [property: JsonPropertyName("account_email")] string? AccountEmail,
    [property: JsonPropertyName("token")] string Token);

/// <summary>
/// QrToken is optional. When it is null the qr_token key is dropped from the body, so an enrollment
/// without a scanned code sends only the fingerprint and the registration source.
/// </summary>
public sealed record KeeperRemoteEnrollDeviceRequest(
    [property: JsonPropertyName("fingerprint")] KeeperDeviceFingerprint Fingerprint,
    [property: JsonPropertyName("registration_source")] string RegistrationSource,
    [property: JsonPropertyName("qr_token")] string? QrToken);

/// <summary>
/// DeviceSecret is nullable, so callers must handle a response that has a device id but no secret
/// and cannot assume the secret is present.
/// </summary>
public sealed record KeeperRemoteEnrollDeviceResponse(
    [property: JsonPropertyName("device_id")] string DeviceId,
    // Device secret returned exactly once
    // at enrollment time. Keeper persists
    // it in CredentialVault as `device-secret:<device_id>` and
    // includes it as `X-Device-Secret` on routine telemetry endpoints.
    // Optional for backwards compatibility during rollout — a
    // missing secret falls back to parent-token auth.
    [property: JsonPropertyName("device_secret")] string? DeviceSecret
);

// Binding bootstrap: wire shapes for
// `POST /v1/child/bind` + `GET /v1/child/container`. Keeper opts
// device-owner children into one canonical family account before enrolling
// the Windows device.
public sealed record KeeperRemoteParentChildPlatformDescriptor(
    [property: JsonPropertyName("child_platform_id")] string ChildPlatformId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("role")] string Role
);

/// <summary>
/// Each child descriptor is sent as given; the response maps each child_platform_id to the
/// child_account_id the remote assigned.
/// </summary>
public sealed record KeeperRemoteBindChildrenRequest(
    [property: JsonPropertyName("children")] IReadOnlyList<KeeperRemoteParentChildPlatformDescriptor> Children
);

/// <summary>
/// ChildAccountIds is keyed by child_platform_id. A child that was sent but has no key in this map
/// got no account id back, so look entries up by key and do not rely on position or count.
/// </summary>
public sealed record KeeperRemoteBindChildrenResponse(
    [property: JsonPropertyName("family_id")] string FamilyId,
    [property: JsonPropertyName("child_account_ids")] IReadOnlyDictionary<string, string> ChildAccountIds
);

/// <summary>
/// One bound child: the local platform id joined to its remote account id and family. Role is kept
/// as a plain string, so new role values deserialize without a code change.
/// </summary>
public sealed record KeeperRemoteBoundChildIdentity(
    [property: JsonPropertyName("child_platform_id")] string ChildPlatformId,
    [property: JsonPropertyName("child_account_id")] string ChildAccountId,
    [property: JsonPropertyName("family_id")] string FamilyId,
    [property: JsonPropertyName("role")] string Role
);

/// <summary>
/// Listed through the registered List&lt;KeeperRemoteChildSummaryResponse&gt;, so an endpoint that
/// returns a bare JSON array of these is read directly.
/// </summary>
public sealed record KeeperRemoteChildSummaryResponse(
    [property: JsonPropertyName("child_account_id")] string ChildAccountId,
    [property: JsonPropertyName("family_id")] string FamilyId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("role")] string Role
);

// Wire shape for `POST /v1/parent/children/create`. The
// parent gets a child Account row + bundled default Profile and a
// membership; the response carries the new child_account_id so Keeper
// can echo it back in `BindChildren` if needed. dob is `YYYY-MM-DD`.
public sealed record KeeperRemoteCreateChildRequest(
    [property: JsonPropertyName("first_name")] string FirstName,
    [property: JsonPropertyName("last_name")] string LastName,
    [property: JsonPropertyName("dob")] string Dob
);

/// <summary>
/// Only the new id is returned. Display name and role come from a later summary fetch, not from
/// this response.
/// </summary>
public sealed record KeeperRemoteCreateChildResponse(
    [property: JsonPropertyName("child_account_id")] string ChildAccountId
);

// Bounded daily usage snapshot Keeper pushes to the remote.
public sealed record KeeperRemoteUsageSnapshotRequest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("report_id")] string ReportId,
    [property: JsonPropertyName("report_sequence")] long ReportSequence,
    [property: JsonPropertyName("child_platform_id")] string ChildPlatformId,
    [property: JsonPropertyName("runtime_session_id")] string? RuntimeSessionId,
    [property: JsonPropertyName("usage_date")] string UsageDate,
    [property: JsonPropertyName("generated_at")] string GeneratedAt,
    [property: JsonPropertyName("targets")] List<KeeperRemoteUsageTargetSnapshot> Targets,
    [property: JsonPropertyName("status")] KeeperRemoteUsageStatusSnapshot? Status
);

// Remote acknowledgement of a usage snapshot.
public sealed record KeeperRemoteUsageIngestResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("report_id")] string ReportId,
    [property: JsonPropertyName("duplicate")] bool Duplicate,
    [property: JsonPropertyName("projected_target_count")] int ProjectedTargetCount,
    [property: JsonPropertyName("latest_status_updated")] bool LatestStatusUpdated
);

/// <summary>
/// UsedSeconds is a double so partial seconds survive. For example, 90.5 is sent as
/// "used_seconds":90.5, while EventCount counts discrete events. FamilyLabel is left out when null.
/// </summary>
public sealed record KeeperRemoteUsageTargetSnapshot(
    [property: JsonPropertyName("platform_id")] string PlatformId,
    [property: JsonPropertyName("target_kind")] string TargetKind,
    [property: JsonPropertyName("target_value")] string TargetValue,
    [property: JsonPropertyName("product_label")] string ProductLabel,
    [property: JsonPropertyName("family_label")] string? FamilyLabel,
    [property: JsonPropertyName("identity_kind")] string IdentityKind,
    [property: JsonPropertyName("event_count")] int EventCount,
    [property: JsonPropertyName("used_seconds")] double UsedSeconds
);

/// <summary>
/// The list members are not nullable, so send empty lists rather than null. Under WhenWritingNull a
/// null list drops its key entirely, while an empty list is written as [].
/// </summary>
public sealed record KeeperRemoteUsageStatusSnapshot(
    [property: JsonPropertyName("current_foreground_process")] KeeperRemoteForegroundProcess? CurrentForegroundProcess,
    [property: JsonPropertyName("recent_activity")] IReadOnlyList<KeeperRemoteStatusActivity> RecentActivity,
    [property: JsonPropertyName("blocked_targets")] IReadOnlyList<KeeperRemoteBlockedTarget> BlockedTargets,
    [property: JsonPropertyName("active_warnings")] IReadOnlyList<KeeperRemoteWarningPayload> ActiveWarnings,
    [property: JsonPropertyName("remaining_status")] KeeperRemoteRemainingStatusSnapshot? RemainingStatus,
    [property: JsonPropertyName("violation_events")] IReadOnlyList<KeeperRemoteStatusActivity> ViolationEvents
);

// Wire shape for the StatusSnapshot.current_foreground_process envelope.
// Plain JSON — not the TelemetryMessage envelope; mirrors
// cmd/keeper-windows/internal/remote/status.go ForegroundProcessPayload.
public sealed record KeeperRemoteForegroundProcess(
    [property: JsonPropertyName("child_platform_id")] string ChildPlatformId,
    [property: JsonPropertyName("user_display_name")] string? UserDisplayName,
    [property: JsonPropertyName("process_name")] string? ProcessName,
    [property: JsonPropertyName("resolved_target")] string? ResolvedTarget,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("last_event_time")] string? LastEventTime,
    [property: JsonPropertyName("is_blocked")] bool IsBlocked
);

// One entry of `StatusSnapshot.recent_activity`. Mirrors
// cmd/keeper-windows/internal/remote/status.go StatusSnapshotActivity.
public sealed record KeeperRemoteStatusActivity(
    [property: JsonPropertyName("activity_kind")] string? ActivityKind,
    [property: JsonPropertyName("target_value")] string? TargetValue,
    [property: JsonPropertyName("platform_id")] string? PlatformId,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("event_time")] string? EventTime,
    [property: JsonPropertyName("resolved_identity")] StatusResolvedIdentity? ResolvedIdentity
);

/// <summary>
/// Every field is nullable, so a blocked entry may arrive with only some of its keys. Treat a
/// missing reason or since_time as unknown, not as empty.
/// </summary>
public sealed record KeeperRemoteBlockedTarget(
    [property: JsonPropertyName("target_value")] string? TargetValue,
    [property: JsonPropertyName("target_kind")] string? TargetKind,
    [property: JsonPropertyName("platform_id")] string? PlatformId,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("since_time")] string? SinceTime
);

/// <summary>
/// GraceSeconds is nullable. A null means the key is left out, which is different from 0; 0 is
/// written and reads as no grace period.
/// </summary>
public sealed record KeeperRemoteWarningPayload(
    [property: JsonPropertyName("warning_id")] string? WarningId,
    [property: JsonPropertyName("child_platform_id")] string? ChildPlatformId,
    [property: JsonPropertyName("target_platform_id")] string? TargetPlatformId,
    [property: JsonPropertyName("warning_kind")] string? WarningKind,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("grace_seconds")] int? GraceSeconds,
    [property: JsonPropertyName("enforcement_target_id")] string? EnforcementTargetId,
    [property: JsonPropertyName("delivery_state")] string? DeliveryState,
    [property: JsonPropertyName("last_event_time")] string? LastEventTime
);

// Wire shape for StatusSnapshot.remaining_status.
// Mirrors cmd/keeper-windows/internal/remote/status.go
// StatusSnapshotRemaining. Actuals + a flat projections array.
public sealed record KeeperRemoteRemainingStatusSnapshot(
    [property: JsonPropertyName("family_day")] string? FamilyDay,
    [property: JsonPropertyName("inclusive_start_at")] string? InclusiveStartAt,
    [property: JsonPropertyName("exclusive_end_at")] string? ExclusiveEndAt,
    [property: JsonPropertyName("child_platform_id")] string? ChildPlatformId,
    [property: JsonPropertyName("actual_device_used_seconds")] double ActualDeviceUsedSeconds,
    [property: JsonPropertyName("actual_user_used_seconds")] double ActualUserUsedSeconds,
    [property: JsonPropertyName("computed_at")] string? ComputedAt,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("projections")] IReadOnlyList<KeeperRemoteStatusProjection> Projections
);

// Resolved identity payload mirrored from the
// remote StatusSnapshotActivity.resolved_identity JSON shape.
public sealed record StatusResolvedIdentity(
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("normalized_value")] string? NormalizedValue
);

// One-time child-presence pair redemption. Keeper sends
// this JSON body unauthenticated to `POST /v1/pair/claim`. Read this in
// tandem with KeeperRemoteEnrollDeviceRequest — the
// pair-claim path replaces /v1/devices/enroll for child laptops that
// do not have a parent token in reach.
public sealed record KeeperRemotePairClaimRequest(
    [property: JsonPropertyName("pair_code")] string PairCode,
    [property: JsonPropertyName("fingerprint")] KeeperDeviceFingerprint Fingerprint,
    [property: JsonPropertyName("registration_source")] string RegistrationSource
);

/// <summary>
/// This matches the enroll response and adds family_id and child_account_id, because the pair-claim
/// path has no parent sign-in to supply them. DeviceSecret is optional here as well.
/// </summary>
public sealed record KeeperRemotePairClaimResponse(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("family_id")] string FamilyId,
    [property: JsonPropertyName("child_account_id")] string ChildAccountId,
    [property: JsonPropertyName("device_secret")] string? DeviceSecret
);

// Wire shape of `GET /v1/child/pair-status`. Keeper polls
// this with the device-scoped X-Device-Secret until the parent
// acknowledges the pair via QR scan or remote-link redeem; once
// `ParentAckedAt` flips non-null the on-screen pair QR can be cleared.
public sealed record KeeperRemotePairStatusResponse(
    [property: JsonPropertyName("pair_code")] string PairCode,
    [property: JsonPropertyName("device_id")] string? DeviceId,
    [property: JsonPropertyName("child_platform_id")] string? ChildPlatformId,
    [property: JsonPropertyName("family_id")] string? FamilyId,
    [property: JsonPropertyName("child_account_id")] string? ChildAccountId,
    [property: JsonPropertyName("created_at")] string? CreatedAt,
    [property: JsonPropertyName("expires_at")] string? ExpiresAt,
    [property: JsonPropertyName("registration_source")] string? RegistrationSource,
    [property: JsonPropertyName("parent_ack_requested_at")] string? ParentAckRequestedAt,
    [property: JsonPropertyName("parent_ack_at")] string? ParentAckAt
);

// Wire shape for `GET /v1/devices/:id/policy`. Mirrors the
// remote `Policy` struct in internal/policy/policy.go and the
// Keeper-side `cmd/keeper-windows/internal/remote/device_policy.go`
// DevicePolicyResponse type. Policy is a per-child JSON object (map of
// child_platform_id -> {rule_id -> Rule}); kept loose dict here so
// future child fields land without a rebuild.
public sealed record KeeperRemoteDevicePolicyResponse(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("policy_id")] string PolicyId,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("last_updated_at")] string LastUpdatedAt,
    [property: JsonPropertyName("enforcement")] IReadOnlyDictionary<string, string?>? Enforcement
);
