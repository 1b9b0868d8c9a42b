using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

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
