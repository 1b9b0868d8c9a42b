using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Makes sure the policy engine is counting a child's screen time: the child gets an active screen
/// session in the engine's state and, when a process is named, that process is reported as
/// running. After usage has been set by hand the quota baseline can be reset, dropping today's
/// fired warnings and blocks for the screen-time keys so they are worked out again from the new
/// usage.
/// </summary>
public sealed class ScreenTimeActivityTracker
{
    private readonly PolicyCoreHost _policyCoreHost;
    private readonly MonitorDiagnostics _diagnostics;
    private readonly string _dayResetTimeLocal;

    public ScreenTimeActivityTracker(
        PolicyCoreHost policyCoreHost,
        MonitorDiagnostics diagnostics,
        IOptions<MonitoringOptions> options)
    {
        _policyCoreHost = policyCoreHost;
        _diagnostics = diagnostics;
        _dayResetTimeLocal = options.Value.DayResetTimeLocal;
    }

    /// <summary>
    /// A subject with no screen-time limit is left alone.
    /// </summary>
    public async Task EnsureTrackedAsync(
        LoadedPolicySet loaded,
        string subjectSid,
        int processId,
        string processName,
        DateTimeOffset observedAtUtc,
        DateTimeOffset startedAtUtc,
        string source,
        bool resetQuotaBaseline,
        CancellationToken cancellationToken)
    {
        var limits = loaded.Snapshot.GetScreenTimeLimitsForUser(subjectSid);
        if (string.IsNullOrWhiteSpace(subjectSid) || limits.Count == 0)
        {
            return;
        }

        var snapshot = await _policyCoreHost.GetSnapshotAsync(cancellationToken);
        var sessionAdded = false;
        var clearedStates = 0;
        if (snapshot is not null)
        {
            if (!snapshot.ActiveScreenSessions.Any(session => SameSubject(session.SubjectPlatformId, subjectSid)))
            {
                snapshot.ActiveScreenSessions.Add(new PolicyCoreSnapshotScreenSession
                {
                    SubjectPlatformId = subjectSid,
                    ActiveSinceUtc = startedAtUtc,
                    LastKnownActiveUtc = observedAtUtc,
                    LastAccountedUtc = observedAtUtc
                });
                sessionAdded = true;
            }

            if (resetQuotaBaseline)
            {
                var usageDate = RemoteUsageSnapshotMapper.GetUsageDate(observedAtUtc, _dayResetTimeLocal);
                var screenKeys = limits.Select(limit => limit.TrackingKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
                clearedStates = snapshot.WarningState.RemoveAll(state => IsBaseline(state.SubjectPlatformId, state.TrackingKey, state.UsageDate))
                    + snapshot.BlockedState.RemoveAll(state => IsBaseline(state.SubjectPlatformId, state.TrackingKey, state.UsageDate));

                bool IsBaseline(string subject, string trackingKey, string date) =>
                    SameSubject(subject, subjectSid) && screenKeys.Contains(trackingKey) && date == usageDate;
            }

            if (sessionAdded || clearedStates > 0)
            {
                await _policyCoreHost.ReplaceSnapshotAsync(snapshot, cancellationToken);
            }
        }

        if (processId > 0)
        {
            await _policyCoreHost.SubmitEventAsync("process_started", source, observedAtUtc, new PolicyCoreProcessStartedPayload
            {
                Platform = "windows",
                SubjectPlatformId = subjectSid,
                ProcessId = processId,
                ProcessStartedAtUtc = startedAtUtc,
                RawProcessName = AppPolicy.NormalizeAppName(processName),
                PathPresent = false,
                IsTrustedLocation = false
            }, cancellationToken);
        }

        await _diagnostics.WriteAsync("screen_time_tracking_ensured", new
        {
            subjectSid,
            processId,
            source,
            sessionAdded,
            resetQuotaBaseline,
            clearedStates
        }, cancellationToken);
    }

    private static bool SameSubject(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
