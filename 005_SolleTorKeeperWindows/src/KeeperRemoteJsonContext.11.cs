/*
 * Sets up compile-time System.Text.Json serialization for the keeper's remote request, response,
 * snapshot and payload types, so that serializer calls given this context use generated metadata
 * instead of runtime reflection. The source generator fills in the partial class and exposes a
 * typed property for each type listed in the attributes, including the list of child summaries and
 * a string-to-string dictionary. A new payload type must get its own attribute line before it can
 * be serialized through this context.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

// Property names are written and matched in lower snake case, so a property named DeviceToken maps
// to the JSON key device_token. Properties holding null are left out when writing, and this
// setting does not change how incoming JSON is read.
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
