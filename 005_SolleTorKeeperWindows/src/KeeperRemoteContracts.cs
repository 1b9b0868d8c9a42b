/*
 * Immutable records describe the JSON bodies exchanged with the remote Keeper service: parent
 * login and signup, legal assent, device enrollment, child creation and binding, pairing, device
 * policy, web monitoring and a safeguard health report. The source-generated
 * KeeperRemoteJsonContext serializes them with lower snake_case names, so ParentAccountId travels
 * as parent_account_id, and drops null members when writing. Positional records bind their
 * constructor parameters when read, while the safeguard types use init-only properties instead.
 */
using System.Collections.Generic;

namespace SolleTor.Keeper.Windows;
public sealed record KeeperRemoteParentLoginRequest(string ParentAccount, string Password);
public sealed record KeeperRemoteParentSignupRequest(string ParentAccount, string Password);
public sealed record KeeperRemoteLegalAssentRequest(
    string ParentAccount,
    string DocumentBundleVersion,
    bool ChatTosPpAccepted,
    bool ScreenshotProcessingConsent,
    bool KeeperPrivacyNoticeAccepted,
    string AcceptedChatTosPpVersion,
    string AcceptedKeeperPrivacyNoticeVersion);
public sealed record KeeperRemoteParentAuthResponse(bool Succeeded, string ParentAccountId);
/// <summary>
/// The trailing parameters default to null, and under the context's ignore rule an unset
/// DevicePublicKeyPem, Browser or NetworkMonitoring is left out of the request body rather than
/// sent as null.
/// </summary>
public sealed record KeeperRemoteEnrollDeviceRequest(
    string Hostname,
    string MachineId,
    string OsFamily,
    string OsVersion,
    string TechnicalClientId,
    string? PairCode,
    string? DevicePublicKeyPem = null,
    bool? Browser = null,
    bool? NetworkMonitoring = null);
/// <summary>
/// PairCodeExpiresAt is a plain string, unlike the DateTimeOffset values in
/// KeeperRemotePairStatusResponse, so its text is kept as received.
/// </summary>
public sealed record KeeperRemoteEnrollDeviceResponse(
    bool Succeeded,
    string AuthToken,
    string DeviceId,
    string DisplayName,
    string ParentAccountId,
    string? PairCode,
    string? PairCodeExpiresAt);
public sealed record KeeperRemoteCreateChildRequest(
    string ChildName,
    string ChildBirthMonth,
    string ChildBirthYear,
    string? ChildGrade);
public sealed record KeeperRemoteCreateChildResponse(
    bool Succeeded,
    string ChildId,
    string ChildName);
public sealed record KeeperRemoteBindChildrenRequest(
    IReadOnlyList<KeeperRemoteBoundChildIdentity> ChildIdentities);
public sealed record KeeperRemoteBoundChildIdentity(
    string ChildId,
    string LocalIdentityId,
    string IdentityDisplayName);
public sealed record KeeperRemoteBindChildrenResponse(
    bool Succeeded,
    string DeviceId,
    int BoundChildCount);
/// <summary>
/// The optional parameters have defaults, so a summary without birth data, device ids or an
/// identity count still deserializes, with null or zero in those members.
/// </summary>
public sealed record KeeperRemoteChildSummaryResponse(
    string ChildId,
    string ChildName,
    string ChildGrade,
    string? ChildBirthMonth = null,
    string? ChildBirthYear = null,
    IReadOnlyList<string>? BoundDeviceIds = null,
    int BoundIdentityCount = 0);

/// <summary>
/// Only this report is registered in the JSON context, so the finding and repair-action records are
/// serialized through its lists.
/// </summary>
public sealed record KeeperSafeguardReport
{
    public int SchemaVersion { get; init; }
    public string ReportId { get; init; }
    public string GeneratedAt { get; init; }
    public string KeeperVersion { get; init; }
    public string ServiceStatus { get; init; }
    public string OverallHealth { get; init; }
    public string Summary { get; init; }
    public IReadOnlyList<KeeperSafeguardCheck> Checks { get; init; }
    public IReadOnlyList<KeeperSafeguardFinding> Findings { get; init; }
    public IReadOnlyList<KeeperSafeguardRepairAction> RepairActions { get; init; }
    public KeeperSafeguardDetectedStatus DetectedStatus { get; init; }
    public KeeperSafeguardSystem System { get; init; }
}

public sealed record KeeperSafeguardFinding
{
    public string Kind { get; init; }
    public string Detail { get; init; }
    public string Severity { get; init; }
    public bool ViolationDetected { get; init; }
    public IReadOnlyList<string> AffectedFiles { get; init; }
    /// <summary>
    /// The keys of Details are written as given, not snake_cased, because the context sets a
    /// property naming policy but no dictionary key policy.
    /// </summary>
    public IReadOnlyDictionary<string, string> Details { get; init; }
}

public sealed record KeeperSafeguardRepairAction
{
    public string Kind { get; init; }
    public bool Succeeded { get; init; }
}

public sealed record KeeperRemotePairClaimRequest(
    string PairCode,
    string DeviceId);
public sealed record KeeperRemotePairClaimResponse(
    bool Succeeded,
    string ParentAccount,
    string FamilyReferenceId);
/// <summary>
/// ServerAuthoritativeNow is a string, while the other instants are nullable DateTimeOffset values
/// that are omitted when null and read as null when absent.
/// </summary>
public sealed record KeeperRemotePairStatusResponse(
    string PairCode,
    string DeviceId,
    string Status,
    string? FamilyReferenceId,
    string? ParentAccount,
    bool? BrowserPermitted,
    bool? NetworkMonitoringPermitted,
    System.DateTimeOffset? ExpiresAt,
    System.DateTimeOffset? ClaimedAt,
    System.DateTimeOffset? ConsumedAt,
    System.DateTimeOffset? PermissionUpdatedAt,
    System.DateTimeOffset? PolicyBundleUpdatedAt,
    string ServerAuthoritativeNow);
public sealed record KeeperRemotePairCheckRequest(
    string PairCode,
    string DeviceId);
/// <summary>
/// Each ChildPermissions entry is a string-to-string map, matching the Dictionary&lt;string,
/// string&gt; registration in the JSON context.
/// </summary>
public sealed record KeeperRemoteDevicePolicyResponse(
    string DeviceId,
    bool? BrowserPermitted,
    bool? NetworkMonitoringPermitted,
    IReadOnlyList<Dictionary<string, string>>? ChildPermissions,
    string PolicyUpdatedAt);

public sealed record KeeperRemoteWebMonitoringResponse(
    bool Succeeded,
    bool WebProofEnabled,
    long WebProofSampleIntervalSeconds);
