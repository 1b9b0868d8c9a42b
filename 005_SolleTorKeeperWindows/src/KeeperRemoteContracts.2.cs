/*
 * Internal request and response records for pairing, policy download, web monitoring settings,
 * parent login and signup, legal assent, device enrollment and child creation and binding, plus a
 * source-generated JSON context for them. The context writes property names in lowercase
 * snake_case and drops null properties when writing, so optional parameters left at null are
 * omitted from outgoing bodies. A type is handled by this context only if it is listed with
 * JsonSerializable; the check-in records from KeeperRemoteClientModels are not listed, while
 * KeeperSafeguardReport and Dictionary<string, string> are.
 */
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

internal sealed record KeeperRemotePairClaimRequest(string Code);
/// <summary>
/// PairingLocalToken and TrustedParentAccessToken are optional and stay null when the response
/// leaves them out.
/// </summary>
internal sealed record KeeperRemotePairClaimResponse(
    string DeviceToken,
    string FamilyId,
    string RemotePolicyUpdatedAt,
    string Device,
    string Transport,
    string? PairingLocalToken = null,
    string? TrustedParentAccessToken = null);
/// <summary>
/// Paused and Unpair default to false when not supplied; the safeguard checker fails its
/// authorization check when Paused is true.
/// </summary>
internal sealed record KeeperRemotePairStatusResponse(
    string Device,
    bool Paused = false,
    bool Unpair = false,
    string? TrustedParentAccessToken = null);
/// <summary>
/// Carries a parent token and a device token together; the safeguard checker sends one to ask
/// whether the pair is paused.
/// </summary>
internal sealed record KeeperRemotePairCheckRequest(string ParentAccessToken, string DeviceToken);
/// <summary>
/// Bindings and policies come as two separate lists, and entries in both carry FamilyId and
/// DeviceToken.
/// </summary>
internal sealed record KeeperRemotePolicyBundle(List<KeeperRemotePolicyChildBinding> Children, List<KeeperRemotePolicyChildPolicy> Policies);
internal sealed record KeeperRemotePolicyChildBinding(string FamilyId, string DeviceToken, string RemoteUpdatedAt);
internal sealed record KeeperRemotePolicyChildPolicy(
    string FamilyId,
    string DeviceToken,
    IReadOnlyList<string> BlockedPunyCodes,
    IReadOnlyList<string> IgnoredPunyCodes,
    string? MaintenanceUpdatedAt,
    bool Paused,
    string RemotePolicyUpdatedAt,
    string State);
/// <summary>
/// IgnoredPunyCodes may be null here, unlike in KeeperRemotePolicyChildPolicy, while
/// BlockedPunyCodes is required.
/// </summary>
internal sealed record KeeperRemoteDevicePolicyResponse(
    string Device,
    string FamilyId,
    string State,
    IReadOnlyList<string> BlockedPunyCodes,
    IReadOnlyList<string>? IgnoredPunyCodes,
    string? MaintenanceUpdatedAt,
    bool Paused,
    string RemotePolicyUpdatedAt);
/// <summary>
/// All three switches default to true, so a field left out of the response reads as enabled.
/// </summary>
internal sealed record KeeperRemoteWebMonitoringResponse(
    bool InboundEnabled = true,
    bool OutboundEnabled = true,
    bool DisableDoh = true);
internal sealed record KeeperRemoteParentLoginRequest(string Callsign, string Password);
internal sealed record KeeperRemoteParentSignupRequest(string Callsign, string Password);
/// <summary>
/// Sends the parent token together with the Tos, Privacy and Coppa values in a single request.
/// </summary>
internal sealed record KeeperRemoteLegalAssentRequest(string ParentAccessToken, string Tos, string Privacy, string Coppa);
internal sealed record KeeperRemoteParentAuthResponse(string ParentAccessToken, string ParentRefreshToken);
/// <summary>
/// Only ActivationCode, Device and Transport are required; the null optionals are left out of the
/// JSON by the context's ignore condition.
/// </summary>
internal sealed record KeeperRemoteEnrollDeviceRequest(
    string ActivationCode,
    string Device,
    string Transport,
    string? Platform = null,
    string? OsVersion = null,
    string? InstallId = null,
    IReadOnlyList<string>? Modes = null);
/// <summary>
/// A single enrollment response returns both the device and the parent access/refresh token pairs,
/// plus the device token, family id and pairing token.
/// </summary>
internal sealed record KeeperRemoteEnrollDeviceResponse(
    string DeviceAccessToken,
    string DeviceRefreshToken,
    string DeviceToken,
    string FamilyId,
    string ParentAccessToken,
    string ParentRefreshToken,
    string PairingLocalToken);
/// <summary>
/// DisplayName and TimeZone are optional and default to null, matching the create-child request.
/// </summary>
internal sealed record KeeperRemoteChildSummaryResponse(
    string FamilyId,
    string? DisplayName = null,
    string? TimeZone = null);
internal sealed record KeeperRemoteCreateChildRequest(string? DisplayName = null, string? TimeZone = null);
internal sealed record KeeperRemoteCreateChildResponse(string FamilyId);
/// <summary>
/// Sends a list of family ids; the response returns a FamilyId/DeviceToken pair for each bound
/// child.
/// </summary>
internal sealed record KeeperRemoteBindChildrenRequest(IReadOnlyList<string> FamilyIds);
internal sealed record KeeperRemoteBoundChildIdentity(string FamilyId, string DeviceToken);
internal sealed record KeeperRemoteBindChildrenResponse(List<KeeperRemoteBoundChildIdentity> Children);

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(KeeperRemoteParentLoginRequest))]
[JsonSerializable(typeof(KeeperRemoteParentSignupRequest))]
[JsonSerializable(typeof(KeeperRemoteLegalAssentRequest))]
[JsonSerializable(typeof(KeeperRemoteParentAuthResponse))]
[JsonSerializable(typeof(KeeperRemoteEnrollDeviceRequest))]
[JsonSerializable(typeof(KeeperRemoteEnrollDeviceResponse))]
[JsonSerializable(typeof(KeeperRemoteBindChildrenRequest))]
[JsonSerializable(typeof(KeeperRemoteBindChildrenResponse))]
[JsonSerializable(typeof(KeeperRemoteBoundChildIdentity))]
[JsonSerializable(typeof(KeeperRemoteChildSummaryResponse))]
[JsonSerializable(typeof(List<KeeperRemoteChildSummaryResponse>))]
[JsonSerializable(typeof(KeeperRemoteCreateChildRequest))]
[JsonSerializable(typeof(KeeperRemoteCreateChildResponse))]
[JsonSerializable(typeof(KeeperSafeguardReport))]
[JsonSerializable(typeof(KeeperRemotePairClaimRequest))]
[JsonSerializable(typeof(KeeperRemotePairClaimResponse))]
[JsonSerializable(typeof(KeeperRemotePairStatusResponse))]
[JsonSerializable(typeof(KeeperRemotePairCheckRequest))]
[JsonSerializable(typeof(KeeperRemoteDevicePolicyResponse))]
[JsonSerializable(typeof(KeeperRemoteWebMonitoringResponse))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class KeeperRemoteJsonContext : JsonSerializerContext;
