#nullable disable

using SolleTor.Monitor.Contracts;

namespace SolleTor.Monitor.NamedPipes
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse))]
    internal partial class CompanionPipeJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
