using System.Text.Json.Serialization;

namespace SolleTor.Keeper.MR.Services;

public sealed record PathPermissionSubmissionResult(bool Succeeded, string Message);

/// <summary>
/// One submitted request for a blocked executable path, as written to the request log.
/// </summary>
public sealed class PathPermissionRequestLogEntry
{
    [JsonPropertyName("user_sid")]
    public string UserSid { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("executable_path")]
    public string ExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("last_blocked_at_utc")]
    public DateTimeOffset LastBlockedAtUtc { get; set; }

    [JsonPropertyName("requested_at_utc")]
    public DateTimeOffset RequestedAtUtc { get; set; }
}
