using System.Net;
using System.Text.Json;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Keeps the device in step with the parent's service. Each pass fetches the device's policy into
/// the policy file and has the engine load it, runs the commands the service hands out and sends
/// usage, app observations, local accounts and queued events. Passes come every check period (the
/// service's cadence hint may lengthen it); in idle mode only the heartbeat passes reach the
/// network. A failed pass engages the backoff, and the next try follows its delay.
/// </summary>
public sealed class RemoteSyncWorker : BackgroundService
{
    private const string GuidanceCommandType = "guidance_message";

    private readonly RemoteSyncOptions _options;
    private readonly MonitoringOptions _monitoringOptions;
    private readonly RemoteSyncClient _client;
    private readonly JsonFilePolicyStore _policyStore;
    private readonly PolicyCoreHost _policyCoreHost;
    private readonly KeeperEventOutbox _outbox;
    private readonly UnknownAppCandidateStore _unknownApps;
    private readonly LocalAccountInventoryCollector _localAccounts;
    private readonly IRemoteDemoCommandRunner _demoCommands;
    private readonly ISystemRepairCommandRunner _repairCommands;
    private readonly CompanionGuidanceStore _guidanceStore;
    private readonly RequestAnswerWindow _answerWindow;
    private readonly DeviceCredentialStore _credentialStore;
    private readonly RemoteDeviceIdRegistryWriter _deviceIdWriter;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly ISolleTorClock _clock;
    private readonly ILogger<RemoteSyncWorker> _logger;
    private readonly RefreshBackoffEnvironment _backoffEnvironment;
    private readonly RefreshBackoff _backoff;
    private readonly IdleSyncMode _idle;
    private readonly RemoteCommandPolicyApplicator _applicator = new();
    private DateTimeOffset _usageDueUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _observationsDueUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _accountsDueUtc = DateTimeOffset.MinValue;
    private string? _reportedAccountsHash;
    private DateTimeOffset _accountsReportedUtc;
    private string? _ensuredDeviceId;
    private bool _notEnrolledNoted;
    private bool _deprovisioned;

    public RemoteSyncWorker(
        IOptions<RemoteSyncOptions> options,
        IOptions<MonitoringOptions> monitoringOptions,
        RemoteSyncClient client,
        JsonFilePolicyStore policyStore,
        PolicyCoreHost policyCoreHost,
        KeeperEventOutbox outbox,
        UnknownAppCandidateStore unknownApps,
        LocalAccountInventoryCollector localAccounts,
        IRemoteDemoCommandRunner demoCommands,
        ISystemRepairCommandRunner repairCommands,
        CompanionGuidanceStore guidanceStore,
        RequestAnswerWindow answerWindow,
        DeviceCredentialStore credentialStore,
        RemoteDeviceIdRegistryWriter deviceIdWriter,
        MonitorDiagnostics diagnostics,
        ISolleTorClock clock,
        ILogger<RemoteSyncWorker> logger,
        RefreshBackoffEnvironment? backoffEnvironment = null)
    {
        _options = options.Value;
        _monitoringOptions = monitoringOptions.Value;
        _client = client;
        _policyStore = policyStore;
        _policyCoreHost = policyCoreHost;
        _outbox = outbox;
        _unknownApps = unknownApps;
        _localAccounts = localAccounts;
        _demoCommands = demoCommands;
        _repairCommands = repairCommands;
        _guidanceStore = guidanceStore;
        _answerWindow = answerWindow;
        _credentialStore = credentialStore;
        _deviceIdWriter = deviceIdWriter;
        _diagnostics = diagnostics;
        _clock = clock;
        _logger = logger;
        _backoffEnvironment = backoffEnvironment ?? RefreshBackoffEnvironment.Live;
        _backoff = new RefreshBackoff(_backoffEnvironment);
        _idle = new IdleSyncMode(Seconds(_options.IdleHeartbeatIntervalSeconds));
    }

    private TimeSpan CheckInterval => _client.Cadence.Effective(CadenceTier.Check, Seconds(_options.PolicyPollIntervalSeconds));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            await _diagnostics.WriteAsync("remote_sync_disabled", new { enabled = _options.Enabled, base_url = _options.BaseUrl }, stoppingToken);
            return;
        }

        try
        {
            // The DPAPI blobs of the older store exist only on Windows.
            if (OperatingSystem.IsWindows()
                && await LegacyRemoteSyncStores.MigrateAsync(
                    _credentialStore,
                    MonitoringPathResolver.ResolveFilePath(_monitoringOptions, _monitoringOptions.RemoteSyncCredentialFilePath),
                    MonitoringPathResolver.ResolveFilePath(_monitoringOptions, _monitoringOptions.RemoteSyncDeviceKeyFilePath),
                    stoppingToken) is { } imported)
            {
                await _diagnostics.WriteAsync("remote_sync_legacy_credential_migrated", new { device_id = imported }, stoppingToken);
            }

            await _diagnostics.WriteAsync("remote_sync_started", new
            {
                base_url = _options.BaseUrl,
                policy_poll_interval_seconds = _options.PolicyPollIntervalSeconds,
                usage_upload_interval_seconds = _options.UsageUploadIntervalSeconds,
                idle_heartbeat_interval_seconds = _options.IdleHeartbeatIntervalSeconds
            }, stoppingToken);

            var forced = true;
            while (!_deprovisioned)
            {
                if (await RunPassAsync(forced, stoppingToken) is { DelaySeconds: { } delaySeconds })
                {
                    await _backoffEnvironment.Wait(TimeSpan.FromSeconds(delaySeconds), stoppingToken);
                }
                else
                {
                    await Task.Delay(CheckInterval, stoppingToken);
                }

                forced = false;
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>One pass; the backoff record when it failed, else null.</summary>
    private async Task<RefreshBackoffRecord?> RunPassAsync(bool forced, CancellationToken cancellationToken)
    {
        if (_client.CurrentDeviceId() is not { } deviceId)
        {
            if (!_notEnrolledNoted)
            {
                _notEnrolledNoted = true;
                await _diagnostics.WriteAsync("remote_sync_skipped", new { reason = "not_enrolled" }, cancellationToken);
            }

            return null;
        }

        _notEnrolledNoted = false;
        var nowUtc = _clock.UtcNow;
        _idle.HeartbeatInterval = _client.Cadence.Effective(CadenceTier.Idle, Seconds(_options.IdleHeartbeatIntervalSeconds));
        var enrolledAtUtc = OperatingSystem.IsWindows() ? _credentialStore.Load()?.EnrolledAtUtc : null;
        var tick = _idle.Next(nowUtc, await PresenceAsync(cancellationToken), enrolledAtUtc, _answerWindow.IsOpen(nowUtc), forced);
        if (tick.BecameIdle || tick.BecameActive)
        {
            await _diagnostics.WriteAsync("remote_sync_idle_mode", new { idle = tick.Idle }, cancellationToken);
        }

        if (tick.Idle && !tick.HeartbeatDue)
        {
            return null;
        }

        try
        {
            if (OperatingSystem.IsWindows() && deviceId != _ensuredDeviceId)
            {
                await _deviceIdWriter.EnsureAsync(deviceId, "remote_sync", cancellationToken);
                _ensuredDeviceId = deviceId;
            }

            var document = await SyncPolicyAsync(cancellationToken);
            foreach (var command in await _client.FetchCommandsAsync(cancellationToken))
            {
                var result = await RunCommandAsync(command, cancellationToken);
                await _client.ReportCommandResultAsync(command.CommandId, result, cancellationToken);
                await _diagnostics.WriteAsync("remote_command_processed", new
                {
                    command_id = command.CommandId,
                    command_type = command.CommandType,
                    result = result.Result,
                    message = result.Message
                }, cancellationToken);
            }

            var cadence = _client.Cadence;
            if (nowUtc >= _usageDueUtc)
            {
                await _client.UploadUsageAsync(cancellationToken);
                _usageDueUtc = nowUtc + cadence.Effective(CadenceTier.Usage, Seconds(_options.UsageUploadIntervalSeconds));
            }

            if (nowUtc >= _observationsDueUtc)
            {
                await UploadObservationsAsync(document, nowUtc, cancellationToken);
                _observationsDueUtc = nowUtc + cadence.Effective(CadenceTier.Observe, Seconds(_options.ObservationUploadIntervalSeconds));
            }

            if (nowUtc >= _accountsDueUtc)
            {
                await ReportLocalAccountsAsync("scheduled", null, cancellationToken);
                _accountsDueUtc = nowUtc + cadence.Effective(CadenceTier.Accounts, Seconds(_options.LocalAccountScanIntervalSeconds));
            }

            await UploadEventsAsync(cancellationToken);
            if (_backoff.RecordSuccess(deviceId) is { } cleared)
            {
                await _diagnostics.WriteAsync("remote_sync_backoff", cleared.ToPayload(), cancellationToken);
            }

            return null;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Gone && _options.SelfDeprovisionOnServerDeletion)
        {
            // The service deleted this device: its credential and registry id go, and sync stops.
            _credentialStore.Delete();
            _deviceIdWriter.Clear();
            _deprovisioned = true;
            _logger.LogWarning("The remote service deleted device {DeviceId}; remote sync stops.", deviceId);
            await _diagnostics.WriteAsync("remote_device_deprovisioned", new { device_id = deviceId }, cancellationToken);
            return null;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            if (tick.Idle)
            {
                _idle.HeartbeatFailed(nowUtc);
            }

            var record = _backoff.RecordFailure(deviceId, (int?)(exception as HttpRequestException)?.StatusCode);
            _logger.LogWarning(exception, "Remote sync pass failed; next try in {DelaySeconds:F0}s.", record.DelaySeconds);
            await _diagnostics.WriteAsync("remote_sync_backoff", record.ToPayload(), cancellationToken);
            await _diagnostics.WriteAsync("remote_sync_failed", new { device_id = deviceId, error = exception.Message }, cancellationToken);
            return record;
        }
    }

    /// <summary>
    /// Stores a changed policy and has the engine load it; returns the policy in force.
    /// </summary>
    private async Task<PolicyFileDocument> SyncPolicyAsync(CancellationToken cancellationToken)
    {
        var cached = await _policyStore.LoadDocumentAsync(cancellationToken);
        if (await _client.FetchPolicyAsync(cached.PolicyRevision, cancellationToken) is not { } fetched)
        {
            return cached;
        }

        await _policyStore.ReplaceAsync(fetched, cancellationToken);
        var loaded = await _policyCoreHost.LoadPoliciesAsync("remote_sync", cancellationToken);
        await _diagnostics.WriteAsync("remote_sync_policy_applied", new
        {
            device_id = loaded.Document.DeviceId,
            policy_revision = loaded.Document.PolicyRevision,
            policy_hash = loaded.Document.PolicyHash,
            child_count = loaded.Document.ChildBindings.Count,
            entry_count = loaded.Snapshot.PolicyEntryCount
        }, cancellationToken);
        return loaded.Document;
    }

    /// <summary>
    /// Local-account scans and guidance are handled here, demo, set-usage and repair commands by
    /// their runners, and every other command as a change to the cached policy.
    /// </summary>
    private async Task<RemoteCommandPolicyApplicationResult> RunCommandAsync(RemotePolicyCommand command, CancellationToken cancellationToken)
    {
        var details = new Dictionary<string, object?> { ["command_type"] = command.CommandType, ["command_id"] = command.CommandId };
        try
        {
            if (RemoteLocalAccountCommand.Matches(command.CommandType))
            {
                var report = await ReportLocalAccountsAsync("command", command.CommandId, cancellationToken);
                details["scan_id"] = report.ScanId;
                details["accepted"] = report.Accepted;
                return report.Status == "uploaded"
                    ? RemoteCommandPolicyApplicationResult.Applied("Local accounts reported.", details, false)
                    : RemoteCommandPolicyApplicationResult.Failed($"Local accounts not reported ({report.SkipReason}).", details);
            }

            if (_demoCommands.IsDemoCommand(command.CommandType))
            {
                return await _demoCommands.RunAsync(command, cancellationToken);
            }

            if (_demoCommands.IsSetUsageCommand(command.CommandType))
            {
                return await _demoCommands.RunSetUsageAsync(command, cancellationToken);
            }

            if (string.Equals(command.CommandType.Trim(), "sfc_repair", StringComparison.OrdinalIgnoreCase))
            {
                return await _repairCommands.RunSfcRepairAsync(command.CommandId, cancellationToken);
            }

            if (string.Equals(command.CommandType.Trim(), GuidanceCommandType, StringComparison.OrdinalIgnoreCase))
            {
                return EnqueueGuidance(command, details);
            }

            var document = await _policyStore.LoadDocumentAsync(cancellationToken);
            var result = _applicator.Apply(document, command, _clock.UtcNow, _monitoringOptions.DayResetTimeLocal);
            if (result.PolicyChanged)
            {
                await _policyStore.ReplaceAsync(document, cancellationToken);
                await _policyCoreHost.LoadPoliciesAsync("remote_command", cancellationToken);
            }

            return result;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "Remote command {CommandId} ({CommandType}) failed.", command.CommandId, command.CommandType);
            details["error"] = exception.Message;
            return RemoteCommandPolicyApplicationResult.Failed("The command failed on this device.", details);
        }
    }

    /// <summary>A guidance message from the parent, shown by the child's companion and acknowledged from there.</summary>
    private RemoteCommandPolicyApplicationResult EnqueueGuidance(RemotePolicyCommand command, Dictionary<string, object?> details)
    {
        var message = command.Payload.ValueKind == JsonValueKind.Object
            ? command.Payload.Deserialize<CompanionGuidanceMessage>()
            : null;
        if (message is null || string.IsNullOrWhiteSpace(message.UserSid))
        {
            return RemoteCommandPolicyApplicationResult.Rejected("Guidance payload must include user_sid.", details);
        }

        message.MessageId = string.IsNullOrWhiteSpace(message.MessageId) ? command.CommandId.ToString("D") : message.MessageId;
        message.CreatedAtUtc = message.CreatedAtUtc == default ? _clock.UtcNow : message.CreatedAtUtc;
        _guidanceStore.Enqueue(message);
        details["message_id"] = message.MessageId;
        return RemoteCommandPolicyApplicationResult.Applied("Guidance queued for the companion.", details, false);
    }

    /// <summary>
    /// A scheduled scan is sent when the inventory changed or the report heartbeat is due; a
    /// command's scan is always sent. A failed send throws.
    /// </summary>
    private async Task<LocalAccountReportResult> ReportLocalAccountsAsync(string trigger, Guid? commandId, CancellationToken cancellationToken)
    {
        var scanId = Guid.NewGuid().ToString("N");
        if (_localAccounts.Collect() is not { } inventory)
        {
            return LocalAccountReportResult.Skipped(scanId, trigger, "scan_failed");
        }

        var nowUtc = _clock.UtcNow;
        var heartbeat = TimeSpan.FromHours(Math.Max(0, _options.LocalAccountReportHeartbeatHours));
        if (commandId is null && inventory.Hash == _reportedAccountsHash
            && (heartbeat == TimeSpan.Zero || nowUtc - _accountsReportedUtc < heartbeat))
        {
            return LocalAccountReportResult.Skipped(scanId, trigger, "unchanged", inventory.Accounts.Count);
        }

        var batch = RemoteLocalAccountMapper.BuildBatch(scanId, trigger, commandId, inventory.Accounts);
        var response = await _client.UploadLocalAccountsAsync(batch, cancellationToken);
        _reportedAccountsHash = inventory.Hash;
        _accountsReportedUtc = nowUtc;
        var result = LocalAccountReportResult.Uploaded(scanId, trigger, batch.Accounts.Count, response?.Accepted ?? 0, 200);
        await _diagnostics.WriteAsync("local_accounts_reported", new
        {
            scan_id = scanId,
            trigger,
            eligible = result.Eligible,
            accepted = result.Accepted,
            new_sids = response?.NewSids
        }, cancellationToken);
        return result;
    }

    private async Task UploadObservationsAsync(PolicyFileDocument document, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        foreach (var childSid in document.ChildSids())
        {
            var pending = _unknownApps.GetPendingForUser(childSid);
            if (pending.Count > 0)
            {
                await _client.UploadObservationsAsync(
                    RemoteObservationMapper.BuildBatch(childSid, nowUtc, pending, _options.MaxObservationsPerUpload),
                    cancellationToken);
            }
        }
    }

    /// <summary>Events leave the outbox only once the service has taken them.</summary>
    private async Task UploadEventsAsync(CancellationToken cancellationToken)
    {
        while (await _outbox.TakeBatchAsync(KeeperEventOutbox.MaxEventsPerBatch, cancellationToken) is { } batch)
        {
            var response = await _client.UploadEventsAsync(batch.ToRequest(), cancellationToken);
            await _outbox.RemoveBatchAsync(batch, droppedCountDelivered: true, cancellationToken);
            await _diagnostics.WriteAsync("keeper_events_uploaded", new
            {
                events = batch.Events.Count,
                accepted = response?.Accepted,
                duplicates = response?.Duplicates,
                dropped_count = batch.DroppedCount
            }, cancellationToken);
            if (batch.Events.Count < KeeperEventOutbox.MaxEventsPerBatch)
            {
                break;
            }
        }
    }

    /// <summary>Active while the engine counts a screen or app session, Unknown when it cannot say.</summary>
    private async Task<MonitoredChildPresenceState> PresenceAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _policyCoreHost.GetSnapshotAsync(cancellationToken) is not { } snapshot
                ? MonitoredChildPresenceState.Unknown
                : snapshot.ActiveScreenSessions.Count > 0 || snapshot.ActiveAppSessions.Count > 0
                    ? MonitoredChildPresenceState.Active
                    : MonitoredChildPresenceState.Inactive;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug(exception, "Presence unknown: the policy engine snapshot could not be read.");
            return MonitoredChildPresenceState.Unknown;
        }
    }

    private static TimeSpan Seconds(int seconds) => TimeSpan.FromSeconds(Math.Max(1, seconds));
}
