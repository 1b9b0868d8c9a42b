using System.Text.Json.Serialization;
namespace SolleTor.Keeper.NMH
{
    [JsonSerializable(typeof(ExtensionMessage))]
    [JsonSerializable(typeof(OutboundVerdict))]
    internal partial class NmhJson : JsonSerializerContext
    {
    }
}
