using System.Text.Json.Serialization;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Sends a child's request for more time to the parent through the remote service, opens the
/// answer window when it was sent, and words the outcome for the child.
/// </summary>
public sealed class CompanionTimeRequestRelay
{
    private readonly IRemoteTimeRequestSubmitter? _submitter;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly RequestAnswerWindow? _answerWindow;

    public CompanionTimeRequestRelay(
        IRemoteTimeRequestSubmitter? submitter,
        MonitorDiagnostics diagnostics,
        RequestAnswerWindow? answerWindow = null)
    {
        _submitter = submitter;
        _diagnostics = diagnostics;
        _answerWindow = answerWindow;
    }

    /// <summary>
    /// The minutes default to 15 and are kept within 1 to 240, as for a local grant. Usage is
    /// uploaded first so the parent decides on today's real figures; a failed upload does not stop
    /// the request.
    /// </summary>
    public async Task<RemoteTimeRequestResult> RequestAsync(
        string userSid,
        string trackingKey,
        int? requestedMinutes,
        CancellationToken cancellationToken)
    {
        var minutes = Math.Clamp(requestedMinutes ?? 15, 1, 240);
        RemoteTimeRequestResult result;
        if (_submitter is null)
        {
            result = new RemoteTimeRequestResult(false, "remote_unavailable", minutes);
        }
        else
        {
            try
            {
                await _submitter.UploadUsageAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
            }

            result = await _submitter.SubmitTimeRequestAsync(userSid, TargetKindFor(trackingKey), trackingKey, minutes, cancellationToken);
            if (result.Sent)
            {
                _answerWindow?.Open(DateTimeOffset.UtcNow);
            }
        }

        await _diagnostics.WriteAsync("screen_time_request", new ScreenTimeRequestRecord
        {
            UserSid = userSid,
            TrackingKey = trackingKey,
            TargetKind = TargetKindFor(trackingKey),
            RequestedMinutes = result.RequestedMinutes,
            Outcome = result.Outcome,
            Granted = false,
            RemoteEnabled = true,
            RequestId = result.RequestId,
            StatusCode = result.StatusCode
        }, cancellationToken);
        return result;
    }

    /// <summary>
    /// Screen-time keys ("screen:device", "screen:global") name the screen-time target; any other
    /// key is an app.
    /// </summary>
    public static string TargetKindFor(string trackingKey)
    {
        return trackingKey.StartsWith("screen:", StringComparison.OrdinalIgnoreCase) ? "screen_time" : "app";
    }

    public static string ChildMessage(string outcome, int? statusCode, string? reason, int requestedMinutes)
    {
        return outcome switch
        {
            "sent" => $"Asked your parent for {requestedMinutes} more minute(s). You will be told the answer.",
            "rejected" => string.IsNullOrWhiteSpace(reason)
                ? $"Your request was not accepted (error {statusCode})."
                : $"Your request was not accepted: {reason}",
            "not_enrolled" or "remote_unavailable" => "Asking for more time is not available on this device right now.",
            _ => "Could not reach your parent right now. Try again in a moment."
        };
    }
}

/// <summary>
/// Sent is true only when the remote service accepted the request. Outcome is "sent", "rejected"
/// (the service refused it, StatusCode and Reason tell why), "send_failed" (no answer),
/// "not_enrolled" or "remote_unavailable".
/// </summary>
public sealed record RemoteTimeRequestResult(
    bool Sent,
    string Outcome,
    int RequestedMinutes,
    int? StatusCode = null,
    string? Reason = null,
    string? RequestId = null);

/// <summary>
/// The diagnostics record of one time request, granted locally or relayed.
/// </summary>
public sealed class ScreenTimeRequestRecord
{
    [JsonPropertyName("user_sid")]
    public string UserSid { get; init; } = string.Empty;

    [JsonPropertyName("tracking_key")]
    public string TrackingKey { get; init; } = string.Empty;

    [JsonPropertyName("target_kind")]
    public string TargetKind { get; init; } = string.Empty;

    [JsonPropertyName("requested_minutes")]
    public int RequestedMinutes { get; init; }

    [JsonPropertyName("outcome")]
    public string Outcome { get; init; } = string.Empty;

    [JsonPropertyName("granted")]
    public bool Granted { get; init; }

    [JsonPropertyName("remote_enabled")]
    public bool RemoteEnabled { get; init; }

    [JsonPropertyName("request_id")]
    public string? RequestId { get; init; }

    [JsonPropertyName("status_code")]
    public int? StatusCode { get; init; }
}
