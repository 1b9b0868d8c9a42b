using System.Text.Json.Serialization;

namespace SolleTor.Keeper.NMH;

/// <summary>
/// One frame from the browser extension. Type picks the fields that matter: hello and heartbeat,
/// web_visit, web_activity (a list of pools) or web_verdict_result.
/// </summary>
internal sealed class ExtensionMessage
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("extension_version")]
    public string? ExtensionVersion { get; set; }

    [JsonPropertyName("browser")]
    public string? Browser { get; set; }

    [JsonPropertyName("occurred_at_utc")]
    public DateTimeOffset? OccurredAtUtc { get; set; }

    [JsonPropertyName("host")]
    public string? Host { get; set; }

    [JsonPropertyName("registrable_domain")]
    public string? RegistrableDomain { get; set; }

    [JsonPropertyName("tab_id")]
    public int? TabId { get; set; }

    [JsonPropertyName("blocked")]
    public bool? Blocked { get; set; }

    [JsonPropertyName("pools")]
    public List<ExtensionPool>? Pools { get; set; }

    [JsonPropertyName("decision_id")]
    public string? DecisionId { get; set; }

    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("outcome")]
    public string? Outcome { get; set; }

    [JsonPropertyName("surface")]
    public string? Surface { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

/// <summary>
/// A host the extension saw activity on since its last web_activity frame.
/// </summary>
internal sealed class ExtensionPool
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    [JsonPropertyName("registrable_domain")]
    public string? RegistrableDomain { get; set; }
}

/// <summary>
/// A verdict of the service, written back to the extension as one frame.
/// </summary>
internal sealed class OutboundVerdict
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
    public string? DecisionId { get; set; }
}
