/*
 * Holds the shared settings for a named-pipe companion transport: the default pipe name, a
 * 2-second connect timeout and a 5-second response timeout, which the options record uses as its
 * initial values. It also defines a three-kind transport error and a source-generated JSON context
 * for the request and response contracts that matches property names case-insensitively.
 */
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleTor.Monitor.NamedPipes;

public static class CompanionNamedPipeDefaults
{
    public const string PipeName = "SolleTor.Monitor.Companion";
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DefaultResponseTimeout = TimeSpan.FromSeconds(5);
}

public static class CompanionNamedPipeMessageLimits
{
    public const int MaxRequestLineChars = 4096;
}

public enum CompanionNamedPipeTransportErrorKind
{
    Unavailable,
    Timeout,
    InvalidResponse,
}

public sealed class CompanionNamedPipeTransportException : Exception
{
    public CompanionNamedPipeTransportException(
        CompanionNamedPipeTransportErrorKind errorKind,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        // ErrorKind lets a catch site tell the three failure kinds apart without reading the
        // message text.
        ErrorKind = errorKind;
    }

    public CompanionNamedPipeTransportErrorKind ErrorKind { get; }
}

public sealed record CompanionNamedPipeTransportOptions
{
    /// <summary>
    /// Each init-only property starts from the defaults, so a bare new instance gives the default
    /// pipe name, 2 s and 5 s, and a with-expression can override one value.
    /// </summary>
    public string PipeName { get; init; } = CompanionNamedPipeDefaults.PipeName;
    public TimeSpan ConnectTimeout { get; init; } = CompanionNamedPipeDefaults.DefaultConnectTimeout;
    public TimeSpan ResponseTimeout { get; init; } = CompanionNamedPipeDefaults.DefaultResponseTimeout;
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(CompanionPipeRequest))]
[JsonSerializable(typeof(CompanionPipeResponse))]
internal partial class CompanionPipeJsonSerializerContext : JsonSerializerContext;
