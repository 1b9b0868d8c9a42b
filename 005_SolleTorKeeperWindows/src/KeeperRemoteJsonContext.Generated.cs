/*
 * Registers the request, response and report types exchanged with a remote service with the
 * System.Text.Json source generator, so their serialization metadata is built at compile time
 * instead of through reflection. The generated half of this partial class supplies that metadata
 * to JsonSerializer calls given this context.
 */
namespace SolleTor.Keeper.Windows
{
    using global::System.Collections.Generic;
    using global::System.Text.Json.Serialization;

    // Null properties are left out when writing, and names become lower snake case, so a property
    // ChildId is written as child_id. A type missing from this list has no metadata here; the List
    // and Dictionary shapes need their own entries.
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
    [JsonSerializable(typeof(KeeperSafeguardReport))]
    [JsonSerializable(typeof(KeeperRemotePairClaimRequest))]
    [JsonSerializable(typeof(KeeperRemotePairClaimResponse))]
    [JsonSerializable(typeof(KeeperRemotePairStatusResponse))]
    [JsonSerializable(typeof(KeeperRemotePairCheckRequest))]
    [JsonSerializable(typeof(KeeperRemoteDevicePolicyResponse))]
    [JsonSerializable(typeof(KeeperRemoteWebMonitoringResponse))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    internal sealed partial class KeeperRemoteJsonContext : JsonSerializerContext
    {
    }
}
