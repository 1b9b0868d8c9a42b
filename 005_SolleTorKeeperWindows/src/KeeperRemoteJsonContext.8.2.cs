/*
 * Builds a compile-time System.Text.Json serializer context for the request, response and payload
 * types registered below. Passing this context, or the type info it generates, to JsonSerializer
 * lets those types be read and written without reflection-based metadata.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

// Both options apply to every registered type. Null properties are left out of written JSON, and
// property names use lower snake case, so a property named DeviceToken is written and read as
// device_token. The generated context only serializes types reachable from these registrations, so
// the child summary list and the string dictionary are registered as root types of their own.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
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
internal sealed partial class KeeperRemoteJsonContext : JsonSerializerContext;
