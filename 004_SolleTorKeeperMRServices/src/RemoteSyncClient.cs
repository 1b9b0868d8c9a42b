using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SolleTor.Keeper.Core.Http;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The device's client of the remote service, for the calls the companion pipe makes: guidance
/// acknowledgements, usage uploads and the child's time requests. Requests go to
/// {base URL}/api/{client tag}/v1/devices/{device id}/... with the device's bearer token; the
/// service's Date header feeds the server-time observer of the tamper-resistant clock.
/// </summary>
public sealed class RemoteSyncClient : IRemoteTimeRequestSubmitter
{
    private static readonly string Version = SolleTorUserAgent.VersionOf(typeof(RemoteSyncClient).Assembly) ?? string.Empty;

    private readonly RemoteSyncOptions _options;
    private readonly MonitoringOptions _monitoringOptions;
    private readonly PolicyCoreHost _policyCoreHost;
    private readonly JsonFilePolicyStore _policyStore;
    private readonly ServerTimeObserver _serverTime;
    private readonly DeviceCredentialStore? _credentialStore;
    private readonly ILogger<RemoteSyncClient> _logger;
    private readonly Lazy<HttpClient> _httpClient;

    public RemoteSyncClient(
        IOptions<RemoteSyncOptions> options,
        IOptions<MonitoringOptions> monitoringOptions,
        PolicyCoreHost policyCoreHost,
        JsonFilePolicyStore policyStore,
        ServerTimeObserver serverTime,
        ILogger<RemoteSyncClient> logger,
        DeviceCredentialStore? credentialStore = null)
    {
        _options = options.Value;
        _monitoringOptions = monitoringOptions.Value;
        _policyCoreHost = policyCoreHost;
        _policyStore = policyStore;
        _serverTime = serverTime;
        _credentialStore = credentialStore;
        _logger = logger;
        _httpClient = new Lazy<HttpClient>(() => new HttpClient(new UserAgentHandler(
            SolleTorUserAgent.Build(SolleTorUserAgent.MrProduct, Version, "SolleTor.Keeper.MR"),
            new TransientRetryHandler()))
        {
            BaseAddress = SolleTorApiBasePath.ApiRoot(new Uri(_options.BaseUrl), SolleTorApiBasePath.ClientTag("mr", Version)),
            Timeout = TimeSpan.FromSeconds(Math.Max(1, _options.RequestTimeoutSeconds))
        });
    }

    /// <summary>
    /// Tells the service how the child answered a guidance message. Without enrollment nothing is
    /// sent; a failed send is logged and not retried.
    /// </summary>
    public async Task AcknowledgeGuidanceAsync(string messageId, string action, string selectedResponse, CancellationToken cancellationToken)
    {
        if (ResolveCredential() is not { } credential)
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
        if (ResolveCredential() is not { } credential)
        {
            return;
        }

        var nowUtc = DateTimeOffset.UtcNow;
        var usageDate = RemoteUsageSnapshotMapper.GetUsageDate(nowUtc, _monitoringOptions.DayResetTimeLocal);
        var document = await _policyStore.LoadDocumentAsync(cancellationToken);
        var childSids = document.ChildBindings.Select(binding => binding.UserSid)
            .Concat(document.ChildPolicies.Select(policy => policy.UserSid))
            .Where(sid => !string.IsNullOrWhiteSpace(sid))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var childSid in childSids)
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
        if (ResolveCredential() is not { } credential)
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

    /// <summary>
    /// The stored device credential wins; the configured device id and token are the fallback for a
    /// machine without one. Null when sync is off, no server is set or the device is not enrolled.
    /// </summary>
    private (string DeviceId, string AccessToken)? ResolveCredential()
    {
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            return null;
        }

        var stored = OperatingSystem.IsWindows() ? _credentialStore?.Load() : null;
        var deviceId = stored?.DeviceId ?? _options.DeviceId;
        var accessToken = stored?.AccessToken ?? _options.AccessToken;
        return string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(accessToken)
            ? null
            : (deviceId, accessToken);
    }

    private async Task<(int StatusCode, string Body)> PostAsync(
        (string DeviceId, string AccessToken) credential,
        string relativePath,
        object body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"v1/devices/{Uri.EscapeDataString(credential.DeviceId)}/{relativePath}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);
        using var response = await _httpClient.Value.SendAsync(request, cancellationToken);
        if (response.Headers.Date is { } serverDate)
        {
            _serverTime.Observe(serverDate);
        }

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
