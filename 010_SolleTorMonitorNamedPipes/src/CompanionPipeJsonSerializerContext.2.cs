using SolleTor.Monitor.Contracts;
using System.Text.Json.Serialization;

namespace SolleTor.Monitor.NamedPipes;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CompanionPipeRequest))]
[JsonSerializable(typeof(CompanionPipeResponse))]
internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext
{
}
