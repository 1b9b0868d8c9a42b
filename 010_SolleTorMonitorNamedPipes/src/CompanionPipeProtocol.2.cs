/*
 * Defines a source-generated JSON context for the companion pipe request and response types, which
 * matches property names case-insensitively, and the names and version constants shared by both
 * pipe ends.
 */
using SolleTor.Monitor.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleTor.Monitor.NamedPipes;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CompanionPipeRequest))]
[JsonSerializable(typeof(CompanionPipeResponse))]
internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext
{
}

public static class CompanionPipeProtocol
{
    public const string PipeName = "SolleTorCompanion";
    public const string GuardPipeName = "SolleTorCompanionGuard";
    /// <summary>
    /// When used as a Windows object name, the Global\ prefix puts it in the system-wide namespace,
    /// so all sessions see it.
    /// </summary>
    public const string GuardMutexName = "Global\\SolleTorRuntimeCompanionGuard";
    public const int ProtocolVersion = 1;
}
