/*
 * Routes each monitor tick to the matching orchestrator step. The activity-probe switch and the
 * idle threshold are read once from options at construction. Start and stop do nothing, so all
 * work happens inside TickAsync calls made by the caller's scheduler. A live quota check also
 * signals every companion subscriber once sessions have been evaluated. An AllDue tick replays the
 * four single steps through this same method.
 */
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

public sealed class MonitorRuntime : IMonitorRuntime
{
    private readonly MonitorOrchestrator _monitorOrchestrator;
    private readonly CompanionSubscriptionHub _subscriptionHub;

    private readonly bool _enableUserActivityProbe;
    private readonly TimeSpan _idleThreshold;

    public MonitorRuntime(
        MonitorOrchestrator monitorOrchestrator,
        CompanionSubscriptionHub subscriptionHub,
        IOptions<MonitoringOptions> options)
    {
        _monitorOrchestrator = monitorOrchestrator;
        _subscriptionHub = subscriptionHub;
        _enableUserActivityProbe = options.Value.EnableUserActivityProbe;
        // Clamped to at least one second: a configured 0 or -5 gives a 1 s threshold, while 90
        // gives 90 s.
        _idleThreshold = TimeSpan.FromSeconds(Math.Max(1, options.Value.IdleThresholdSeconds));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public async Task TickAsync(MonitorTick tick, CancellationToken cancellationToken)
    {
        switch (tick.Kind)
        {
            case MonitorTickKind.Sweep:
                await _monitorOrchestrator.RunSweepAsync(tick.OccurredAtUtc, cancellationToken);
                break;

            case MonitorTickKind.ActivityProbe:
                // With the probe disabled, the tick is accepted and does nothing instead of
                // falling through to the default throw.
                if (_enableUserActivityProbe)
                {
                    await _monitorOrchestrator.HandleUserActivityAsync(tick.OccurredAtUtc, _idleThreshold, cancellationToken);
                }

                break;

            case MonitorTickKind.LiveQuotaCheck:
                await _monitorOrchestrator.EvaluateActiveSessionsAsync(tick.OccurredAtUtc, cancellationToken);
                // Sent only after the evaluation call completes; if that call throws, no signal
                // goes out.
                _subscriptionHub.SignalAll();
                break;

            case MonitorTickKind.UsageFlush:
                await _monitorOrchestrator.FlushActiveUsageAsync(tick.OccurredAtUtc, cancellationToken);
                break;

            // AllDue, as at a stop, runs every step once, in order: sweep, activity, evaluation,
            // then flush, so state flushed last reflects the final sweep and evaluation.
            case MonitorTickKind.AllDue:
                await TickAsync(new MonitorTick(MonitorTickKind.Sweep, tick.OccurredAtUtc), cancellationToken);
                await TickAsync(new MonitorTick(MonitorTickKind.ActivityProbe, tick.OccurredAtUtc), cancellationToken);
                await TickAsync(new MonitorTick(MonitorTickKind.LiveQuotaCheck, tick.OccurredAtUtc), cancellationToken);
                await TickAsync(new MonitorTick(MonitorTickKind.UsageFlush, tick.OccurredAtUtc), cancellationToken);
                break;

            default:
                // Any kind outside the five handled values, such as an undefined value cast to the
                // enum, throws instead of being ignored.
                throw new ArgumentOutOfRangeException(nameof(tick), tick.Kind, "Unsupported monitor tick kind.");
        }
    }
}
