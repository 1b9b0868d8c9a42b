using System.Text.Json.Serialization;

namespace SolleTor.Monitor.NamedPipes;

internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext;
