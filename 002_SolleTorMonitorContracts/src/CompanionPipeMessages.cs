using System.Text.Json.Serialization;

namespace SolleTor.Monitor.Contracts;

public sealed class CompanionNotification
{
    [JsonPropertyName("user_sid")]
    public string UserSid { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("app_name")]
    public string AppName { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("executable_path")]
    public string ExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("remaining_seconds")]
    public int? RemainingSeconds { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("request_id")]
    public string RequestId { get; set; } = string.Empty;

    [JsonPropertyName("created_at_utc")]
    public DateTimeOffset CreatedAtUtc { get; set; }
}

public sealed class CompanionPathPermissionRequest
{
    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("executable_path")]
    public string ExecutablePath { get; set; } = string.Empty;

    [JsonPropertyName("last_blocked_at_utc")]
    public DateTimeOffset LastBlockedAtUtc { get; set; }

    [JsonPropertyName("requested_at_utc")]
    public DateTimeOffset? RequestedAtUtc { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; } = string.Empty;
}

public sealed class CompanionControlResult
{
    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("targeted_process_count")]
    public int TargetedProcessCount { get; set; }

    [JsonPropertyName("affected_process_count")]
    public int AffectedProcessCount { get; set; }

    [JsonPropertyName("succeeded")]
    public bool Succeeded { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("outcome")]
    public string Outcome { get; set; } = string.Empty;

    [JsonPropertyName("request_id")]
    public string RequestId { get; set; } = string.Empty;
}

public sealed class CompanionGuidanceMessage
{
    [JsonPropertyName("message_id")]
    public string MessageId { get; set; } = string.Empty;

    [JsonPropertyName("user_sid")]
    public string UserSid { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; set; } = string.Empty;

    [JsonPropertyName("suggested_actions")]
    public List<string> SuggestedActions { get; set; } = [];

    [JsonPropertyName("urgent")]
    public bool Urgent { get; set; }

    [JsonPropertyName("created_at_utc")]
    public DateTimeOffset CreatedAtUtc { get; set; }
}

public sealed class CompanionGuidanceResponse
{
    [JsonPropertyName("message_id")]
    public string MessageId { get; set; } = string.Empty;

    [JsonPropertyName("selected_response")]
    public string SelectedResponse { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;
}

/// <summary>
/// A hello or heartbeat from the browser extension, relayed by the native-messaging host.
/// </summary>
public sealed class CompanionWebGuardLiveness
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("browser")]
    public string Browser { get; set; } = string.Empty;

    [JsonPropertyName("extension_version")]
    public string ExtensionVersion { get; set; } = string.Empty;

    [JsonPropertyName("occurred_at_utc")]
    public DateTimeOffset? OccurredAtUtc { get; set; }
}

/// <summary>
/// What the service tells the browser to do with a host.
/// </summary>
public sealed class CompanionWebVerdict
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("remaining_seconds")]
    public int? RemainingSeconds { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("decision_id")]
    public string DecisionId { get; set; } = string.Empty;
}

/// <summary>
/// How the browser carried out a verdict.
/// </summary>
public sealed class CompanionWebVerdictResult
{
    [JsonPropertyName("decision_id")]
    public string DecisionId { get; set; } = string.Empty;

    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; set; } = string.Empty;

    [JsonPropertyName("outcome")]
    public string Outcome { get; set; } = string.Empty;

    [JsonPropertyName("surface")]
    public string? Surface { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("browser")]
    public string Browser { get; set; } = string.Empty;

    [JsonPropertyName("occurred_at_utc")]
    public DateTimeOffset? OccurredAtUtc { get; set; }
}
