/*
 * Holds the JSON body sent to enroll a device and the token-bearing reply expected back. Both
 * types are registered in the source-generated JSON context, which writes snake_case names and
 * leaves out null values.
 */
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

public sealed class KeeperRemoteEnrollDeviceRequest
{
    public string AccountEmail { get; init; }
    public string DeviceName { get; init; }
    public string MachineName { get; init; }
    /// <summary>
    /// Nullable so it can be left unset; a null fingerprint is omitted from JSON written through
    /// that context.
    /// </summary>
    public string? MachineFingerprint { get; init; }
    public string PublicKeyPem { get; init; }
    public List<string> ChildWindowsSids { get; init; }
    [JsonPropertyName("child_nicknames")]
    public Dictionary<string, string> ChildNicknames { get; init; }
    [JsonPropertyName("child_links")]
    public Dictionary<string, string> ChildLinks { get; init; }
    [JsonPropertyName("child_web_monitoring")]
    public Dictionary<string, string> ChildWebMonitoring { get; init; }
}

public sealed class KeeperRemoteEnrollDeviceResponse
{
    /// <summary>
    /// Every member is required, so deserialization fails if the reply lacks any field, rather than
    /// leaving a token or lifetime at its default.
    /// </summary>
    [JsonPropertyName("device_id")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("access_token")]
    public required string AccessToken { get; init; }

    [JsonPropertyName("access_token_expires_in")]
    public required long AccessTokenExpiresInSeconds { get; init; }

    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }

    [JsonPropertyName("refresh_token_expires_in")]
    public required long RefreshTokenExpiresInSeconds { get; init; }
}
