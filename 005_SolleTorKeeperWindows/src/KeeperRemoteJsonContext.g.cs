namespace SolleTor.Keeper.Windows
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteParentLoginRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteParentSignupRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteLegalAssentRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteParentAuthResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteEnrollDeviceRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteEnrollDeviceResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteBindChildrenRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteBindChildrenResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteBoundChildIdentity))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteChildSummaryResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::SolleTor.Keeper.Windows.KeeperRemoteChildSummaryResponse>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteCreateChildRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteCreateChildResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperSafeguardReport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemotePairClaimRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemotePairClaimResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemotePairStatusResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemotePairCheckRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteDevicePolicyResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Keeper.Windows.KeeperRemoteWebMonitoringResponse))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    internal sealed partial class KeeperRemoteJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
