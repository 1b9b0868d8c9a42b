/*
 * Declares a System.Text.Json source-generated serializer context that builds compile-time
 * metadata for the remote request and response records, so they can be written and read without
 * reflection-based type discovery. Callers hand this context, or the type info it generates, to
 * JsonSerializer when sending or reading remote JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

// Null properties are left out of written JSON, so optional fields such as a missing qr_token are
// omitted rather than sent as null. The snake_case policy only names properties without an
// explicit JsonPropertyName. Root collection shapes, such as the list of child summaries and the
// plain string dictionary, need their own entries to be serialized at the top level.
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
