using System.Text.Json;
using System.Text.Json.Serialization;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Monitor.NamedPipes;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CompanionPipeRequest))]
[JsonSerializable(typeof(CompanionPipeResponse))]
internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext
{
}
