/*
 * Declares a System.Text.Json source-generated serializer context for the remote keeper request,
 * response and payload types, plus a list of child summaries and a string-to-string dictionary.
 * Serialization through it writes lower snake_case property names and leaves out properties whose
 * value is null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

// The options apply to every listed type; a property named ChildId, for example, is written as
// "child_id". A type handled through this context needs its own JsonSerializable entry, so
// List<KeeperRemoteChildSummaryResponse> is listed apart from its element type.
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
[JsonSerializable(typeof(KeeperRemoteUsageSnapshotRequest))]
[JsonSerializable(typeof(KeeperRemoteUsageTargetSnapshot))]
[JsonSerializable(typeof(KeeperRemoteUsageStatusSnapshot))]
[JsonSerializable(typeof(KeeperRemoteForegroundProcess))]
[JsonSerializable(typeof(KeeperRemoteStatusActivity))]
[JsonSerializable(typeof(KeeperRemoteBlockedTarget))]
[JsonSerializable(typeof(KeeperRemoteWarningPayload))]
[JsonSerializable(typeof(KeeperRemoteRemainingStatusSnapshot))]
[JsonSerializable(typeof(KeeperRemoteStatePayload))]
[JsonSerializable(typeof(KeeperRemoteUsageIngestResponse))]
[JsonSerializable(typeof(KeeperRemotePairClaimRequest))]
[JsonSerializable(typeof(KeeperRemotePairClaimResponse))]
[JsonSerializable(typeof(KeeperRemotePairStatusResponse))]
[JsonSerializable(typeof(KeeperRemoteDevicePolicyResponse))]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class KeeperRemoteJsonContext : JsonSerializerContext
{
}
