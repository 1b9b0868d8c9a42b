/*
 * Builds a compile-time System.Text.Json serialization context for the types listed below, so
 * their serializers are generated by the source generator rather than built through reflection at
 * runtime. The context's options apply to every listed type: property names are written in lower
 * snake case, and properties holding null are left out when writing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

// A type passed directly to this context, including a closed generic collection such as the List
// and Dictionary below, needs its own entry here. With lower snake case, a property named ChildId
// becomes the JSON key "child_id". The null rule only affects serialization; deserialization is
// unchanged.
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
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class KeeperRemoteJsonContext : JsonSerializerContext
{
}
