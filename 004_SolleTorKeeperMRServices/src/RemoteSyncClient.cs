using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SolleTor.Keeper.Core.Http;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The device's client of the remote service: the device's policy and commands, uploads of usage,
/// app observations, local accounts and queued events, guidance acknowledgements and the child's
/// time requests. Requests go to {base URL}/api/{client tag}/v1/devices/{device id}/... with the
/// device's bearer token, refreshed through v1/device-auth/refresh before it expires; the
/// service's Date header feeds the server-time observer of the tamper-resistant clock, and its
/// cadence header sets <see cref="Cadence"/>.
/// </summary>
public sealed class RemoteSyncClient : IRemoteTimeRequestSubmitter
{
    private static readonly string Version = SolleTorUserAgent.VersionOf(typeof(RemoteSyncClient).Assembly) ?? string.Empty;
    /// <summary>The token is renewed this long before it expires, ahead of 005's 30-second margin.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);
    private static readonly JsonSerializerOptions PolicyJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly RemoteSyncOptions _options;
    private readonly MonitoringOptions _monitoringOptions;
    private readonly PolicyCoreHost _policyCoreHost;
    private readonly JsonFilePolicyStore _policyStore;
    private readonly ServerTimeObserver _serverTime;
    private readonly DeviceCredentialStore _credentialStore;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ILogger<RemoteSyncClient> _logger;
    private readonly Lazy<HttpClient> _httpClient;
    private readonly RefreshBackoff _refreshBackoff = new(RefreshBackoffEnvironment.Live);
    private bool _refreshDue;

    public RemoteSyncClient(
        IOptions<RemoteSyncOptions> options,
        IOptions<MonitoringOptions> monitoringOptions,
        PolicyCoreHost policyCoreHost,
        JsonFilePolicyStore policyStore,
        ServerTimeObserver serverTime,
        ILogger<RemoteSyncClient> logger,
        DeviceCredentialStore credentialStore,
        MonitorDiagnostics diagnostics)
    {
        _options = options.Value;
        _monitoringOptions = monitoringOptions.Value;
        _policyCoreHost = policyCoreHost;
        _policyStore = policyStore;
        _serverTime = serverTime;
        _credentialStore = credentialStore;
        _diagnostics = diagnostics;
        _logger = logger;
        _httpClient = new Lazy<HttpClient>(() => new HttpClient(new UserAgentHandler(
            SolleTorUserAgent.Build(SolleTorUserAgent.MrProduct, Version, "SolleTor.Keeper.MR"),
            new TransientRetryHandler()))
        {
            BaseAddress = SolleTorApiBasePath.ApiRoot(new Uri(_options.BaseUrl), SolleTorApiBasePath.ClientTag("mr", Version)),
            Timeout = TimeSpan.FromSeconds(Math.Max(1, _options.RequestTimeoutSeconds))
        });
    }

    /// <summary>The pace the service last asked for; the built-in default until it names one.</summary>
    internal CadenceTier Cadence { get; private set; } = CadenceTier.Default;

    /// <summary>
    /// Tells the service how the child answered a guidance message. Without enrollment nothing is
    /// sent; a failed send is logged and not retried.
    /// </summary>
    public async Task AcknowledgeGuidanceAsync(string messageId, string action, string selectedResponse, CancellationToken cancellationToken)
    {
        if (await ResolveCredentialAsync(cancellationToken) is not { } credential)
        {
            return;
        }

        var (statusCode, _) = await PostAsync(
            credential,
            $"guidance/{Uri.EscapeDataString(messageId)}/ack",
            new Dictionary<string, object?> { ["action"] = action, ["selected_response"] = selectedResponse },
            cancellationToken);
        if (statusCode is not (>= 200 and < 300))
        {
            _logger.LogWarning("Guidance acknowledgement for {MessageId} failed with status {StatusCode}.", messageId, statusCode);
        }
    }

    /// <summary>
    /// Reports today's usage of every configured child, one report per child, as the policy engine
    /// counts it.
    /// </summary>
    public async Task UploadUsageAsync(CancellationToken cancellationToken)
    {
        if (await ResolveCredentialAsync(cancellationToken) is not { } credential)
        {
            return;
        }

        var nowUtc = DateTimeOffset.UtcNow;
        var usageDate = RemoteUsageSnapshotMapper.GetUsageDate(nowUtc, _monitoringOptions.DayResetTimeLocal);
        var document = await _policyStore.LoadDocumentAsync(cancellationToken);
        foreach (var childSid in document.ChildSids())
        {
            var status = await _policyCoreHost.QueryStatusAsync(childSid, nowUtc, false, cancellationToken);
            var (statusCode, _) = await PostAsync(credential, "usage", new Dictionary<string, object?>
            {
                ["schemaVersion"] = 1,
                ["reportId"] = $"mr-{Guid.NewGuid():N}",
                ["reportSequence"] = nowUtc.ToUnixTimeMilliseconds(),
                ["childPlatformId"] = childSid,
                ["runtimeSessionId"] = "solletor-keeper-mr",
                ["usageDate"] = usageDate,
                ["generatedAt"] = nowUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["targets"] = status.Targets.Select(target => new Dictionary<string, object?>
                {
                    ["targetKind"] = target.TargetKind,
                    ["trackingKey"] = target.TrackingKey,
                    ["foregroundSeconds"] = target.Usage.Total.ForegroundSeconds,
                    ["backgroundSeconds"] = target.Usage.Total.BackgroundSeconds,
                    ["idleSeconds"] = target.Usage.Total.IdleSeconds,
                    ["lockedSeconds"] = target.Usage.Total.LockedSeconds,
                    ["billableSeconds"] = target.Usage.BillableSeconds
                }).ToList()
            }, cancellationToken);
            if (statusCode is not (>= 200 and < 300))
            {
                throw new HttpRequestException($"Usage upload for {childSid} failed with status {statusCode}.");
            }
        }
    }

    public async Task<RemoteTimeRequestResult> SubmitTimeRequestAsync(
        string subjectPlatformId,
        string targetKind,
        string trackingKey,
        int requestedMinutes,
        CancellationToken cancellationToken)
    {
        if (await ResolveCredentialAsync(cancellationToken) is not { } credential)
        {
            return new RemoteTimeRequestResult(false, "not_enrolled", requestedMinutes);
        }

        try
        {
            var (statusCode, body) = await PostAsync(credential, "time-requests", new Dictionary<string, object?>
            {
                ["child_platform_id"] = subjectPlatformId,
                ["target_kind"] = targetKind,
                ["tracking_key"] = trackingKey,
                ["requested_minutes"] = requestedMinutes
            }, cancellationToken);
            return statusCode is >= 200 and < 300
                ? new RemoteTimeRequestResult(true, "sent", requestedMinutes, statusCode, RequestId: ReadString(body, "request_id", "id"))
                : new RemoteTimeRequestResult(false, "rejected", requestedMinutes, statusCode, ReadString(body, "message", "error"));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Time request for {SubjectPlatformId} could not be sent.", subjectPlatformId);
            return new RemoteTimeRequestResult(false, "send_failed", requestedMinutes, Reason: exception.Message);
        }
    }

    /// <summary>The device id requests go out under, or null while sync is off or the device is not enrolled.</summary>
    public string? CurrentDeviceId() => ResolveStoredOrConfigured()?.DeviceId;

    /// <summary>
    /// The device's policy in the cache file's shape. Null when the service answers 304 because
    /// <paramref name="knownRevision"/> is still current, or when the device is not enrolled.
    /// </summary>
    public async Task<PolicyFileDocument?> FetchPolicyAsync(long? knownRevision, CancellationToken cancellationToken)
    {
        if (await ResolveCredentialAsync(cancellationToken) is not { } credential)
        {
            return null;
        }

        var (statusCode, body) = await SendAsync(credential, HttpMethod.Get, $"policy?known_revision={knownRevision ?? 0}", null, cancellationToken);
        if (statusCode == (int)HttpStatusCode.NotModified)
        {
            return null;
        }

        EnsureSuccess(statusCode, "Policy fetch");
        // The envelope carries the revision fields at its root and the bundle's lists, named as in
        // the cache file, under policy_bundle.
        using var envelope = JsonDocument.Parse(body);
        var root = envelope.RootElement.Deserialize<PolicyFileDocument>(PolicyJsonOptions) ?? new PolicyFileDocument();
        var document = envelope.RootElement.TryGetProperty("policy_bundle", out var bundle) && bundle.ValueKind == JsonValueKind.Object
            ? bundle.Deserialize<PolicyFileDocument>(PolicyJsonOptions) ?? new PolicyFileDocument()
            : new PolicyFileDocument();
        document.DeviceId = string.IsNullOrWhiteSpace(root.DeviceId) ? credential.DeviceId : root.DeviceId;
        document.PolicyRevision = root.PolicyRevision;
        document.PolicyUpdatedAt = root.PolicyUpdatedAt;
        document.PolicyHash = root.PolicyHash;
        document.CachedAtUtc = DateTimeOffset.UtcNow;
        return document;
    }

    /// <summary>The device's pending commands, at most CommandFetchLimit of them, oldest first.</summary>
    public async Task<IReadOnlyList<RemotePolicyCommand>> FetchCommandsAsync(CancellationToken cancellationToken)
    {
        if (await ResolveCredentialAsync(cancellationToken) is not { } credential)
        {
            return [];
        }

        var (statusCode, body) = await SendAsync(credential, HttpMethod.Get, $"commands?limit={Math.Max(1, _options.CommandFetchLimit)}", null, cancellationToken);
        EnsureSuccess(statusCode, "Command fetch");
        using var document = JsonDocument.Parse(body);
        var commands = new List<RemotePolicyCommand>();
        if (document.RootElement.TryGetProperty("commands", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                if (item.TryGetProperty("command_id", out var id) && id.TryGetGuid(out var commandId)
                    && item.TryGetProperty("command_type", out var type) && type.ValueKind == JsonValueKind.String)
                {
                    commands.Add(new RemotePolicyCommand(
                        commandId,
                        type.GetString()!,
                        item.TryGetProperty("payload", out var payload) ? payload.Clone() : default));
                }
            }
        }

        return commands;
    }

    /// <summary>Reports how a command ended; the service then stops handing it out.</summary>
    public async Task ReportCommandResultAsync(Guid commandId, RemoteCommandPolicyApplicationResult result, CancellationToken cancellationToken)
    {
        await PostDeviceAsync<JsonElement>($"commands/{commandId:D}/result", new Dictionary<string, object?>
        {
            ["result"] = result.Result,
            ["message"] = result.Message,
            ["details"] = result.Details
        }, "Command result", cancellationToken);
    }

    public Task<RemoteObservationIngestResponse?> UploadObservationsAsync(RemoteObservationBatchRequest batch, CancellationToken cancellationToken)
        => PostDeviceAsync<RemoteObservationIngestResponse>("observations", batch, "Observation upload", cancellationToken);

    public Task<RemoteLocalAccountsIngestResponse?> UploadLocalAccountsAsync(RemoteLocalAccountsBatchRequest batch, CancellationToken cancellationToken)
        => PostDeviceAsync<RemoteLocalAccountsIngestResponse>("local-accounts", batch, "Local account upload", cancellationToken);

    public Task<KeeperEventIngestResponse?> UploadEventsAsync(KeeperEventBatchRequest batch, CancellationToken cancellationToken)
        => PostDeviceAsync<KeeperEventIngestResponse>("keeper/events", batch, "Event upload", cancellationToken);

    /// <summary>
    /// Posts to a device path and reads the answer; null without enrollment. A non-2xx answer
    /// throws an HttpRequestException carrying its status.
    /// </summary>
    private async Task<T?> PostDeviceAsync<T>(string relativePath, object body, string what, CancellationToken cancellationToken)
    {
        if (await ResolveCredentialAsync(cancellationToken) is not { } credential)
        {
            return default;
        }

        var (statusCode, responseBody) = await PostAsync(credential, relativePath, body, cancellationToken);
        EnsureSuccess(statusCode, what);
        return string.IsNullOrWhiteSpace(responseBody) ? default : JsonSerializer.Deserialize<T>(responseBody);
    }

    private static void EnsureSuccess(int statusCode, string what)
    {
        if (statusCode is not (>= 200 and < 300))
        {
            throw new HttpRequestException($"{what} failed with status {statusCode}.", null, (HttpStatusCode)statusCode);
        }
    }

    /// <summary>
    /// The stored device credential wins; the configured device id and token are the fallback for a
    /// machine without one. Null when sync is off, no server is set or the device is not enrolled.
    /// A stored token close to expiry, or one the service refused, is refreshed first.
    /// </summary>
    private async Task<(string DeviceId, string AccessToken)?> ResolveCredentialAsync(CancellationToken cancellationToken)
    {
        if (ResolveStoredOrConfigured() is not { } resolved)
        {
            return null;
        }

        if (resolved.Stored is { } stored && (_refreshDue || !stored.HasFreshAccessToken(RefreshMargin))
            && await RefreshAsync(stored, cancellationToken) is { } renewed)
        {
            return (renewed.DeviceId, renewed.AccessToken);
        }

        return string.IsNullOrWhiteSpace(resolved.AccessToken) ? null : (resolved.DeviceId, resolved.AccessToken);
    }

    private (string DeviceId, string AccessToken, DeviceCredentialRecord? Stored)? ResolveStoredOrConfigured()
    {
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            return null;
        }

        var stored = OperatingSystem.IsWindows() ? _credentialStore.Load() : null;
        var deviceId = stored?.DeviceId ?? _options.DeviceId;
        return string.IsNullOrWhiteSpace(deviceId)
            ? null
            : (deviceId, stored?.AccessToken ?? _options.AccessToken, stored);
    }

    /// <summary>
    /// Trades the refresh token for new tokens and stores them. During an outage the backoff holds
    /// further attempts back and the current token is used meanwhile; null when nothing was renewed.
    /// </summary>
    private async Task<DeviceCredentialRecord?> RefreshAsync(DeviceCredentialRecord stored, CancellationToken cancellationToken)
    {
        try
        {
            return await _refreshBackoff.RunAsync(stored.DeviceId, async attempt =>
            {
                if (!attempt.TryBegin())
                {
                    return null;
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, "v1/device-auth/refresh")
                {
                    Content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        ["device_id"] = stored.DeviceId,
                        ["refresh_token"] = stored.RefreshToken
                    }), Encoding.UTF8, "application/json")
                };
                using var response = await _httpClient.Value.SendAsync(request, cancellationToken);
                attempt.StatusCode = (int)response.StatusCode;
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                if (!response.IsSuccessStatusCode || ReadString(text, "access_token") is not { Length: > 0 } accessToken)
                {
                    return null;
                }

                using var body = JsonDocument.Parse(text);
                var now = DateTimeOffset.UtcNow;
                var renewed = stored.WithTokens(
                    accessToken,
                    now.AddSeconds(Math.Max(1, ReadSeconds(body.RootElement, "access_token_expires_in_seconds") ?? 900)),
                    ReadString(text, "refresh_token") is { Length: > 0 } rotated ? rotated : stored.RefreshToken,
                    ReadSeconds(body.RootElement, "refresh_token_expires_in_seconds") is { } seconds
                        ? now.AddSeconds(seconds)
                        : stored.RefreshTokenExpiresAtUtc ?? now.AddDays(30));
                _credentialStore.Save(renewed);
                _refreshDue = false;
                return renewed;
            }, record => _diagnostics.WriteAsync(RefreshBackoffRecord.EventName, record.ToPayload(), cancellationToken), cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Device token refresh failed; the current token is used meanwhile.");
            return null;
        }
    }

    private static long? ReadSeconds(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.TryGetInt64(out var seconds) ? seconds : null;

    private Task<(int StatusCode, string Body)> PostAsync(
        (string DeviceId, string AccessToken) credential,
        string relativePath,
        object body,
        CancellationToken cancellationToken)
        => SendAsync(credential, HttpMethod.Post, relativePath, body, cancellationToken);

    private async Task<(int StatusCode, string Body)> SendAsync(
        (string DeviceId, string AccessToken) credential,
        HttpMethod method,
        string relativePath,
        object? body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, $"v1/devices/{Uri.EscapeDataString(credential.DeviceId)}/{relativePath}")
        {
            Content = body is null ? null : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);
        request.Headers.TryAddWithoutValidation(CadenceTier.RequestHeader, Cadence.Token);
        using var response = await _httpClient.Value.SendAsync(request, cancellationToken);
        if (response.Headers.Date is { } serverDate)
        {
            _serverTime.Observe(serverDate);
        }

        // A hint with the current token, or none at all, leaves the pace as it is.
        if (response.Headers.TryGetValues(CadenceTier.ResponseHeader, out var hints)
            && CadenceTier.Parse(string.Join(",", hints)) is { } tier && tier.Token != Cadence.Token)
        {
            Cadence = tier;
        }

        // A refused token is renewed before the next request.
        _refreshDue |= response.StatusCode == HttpStatusCode.Unauthorized;
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    private static string? ReadString(string body, params string[] names)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            foreach (var name in names)
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
