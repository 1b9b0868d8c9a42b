using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Keeps the tamper-resistant clock's high-water mark in ClockTamperStateFilePath, so trusted time
/// never goes back across a restart.
/// </summary>
public sealed class TamperResistantClockStateStore
{
    private readonly string _stateFilePath;

    public TamperResistantClockStateStore(IOptions<MonitoringOptions> options)
    {
        _stateFilePath = MonitoringPathResolver.ResolveFilePath(options.Value, options.Value.ClockTamperStateFilePath);
        HighWaterUtc = MonitorStateFile.Read<ClockState>(_stateFilePath)?.HighWaterUtc;
    }

    /// <summary>
    /// Null until a mark has been saved.
    /// </summary>
    public DateTimeOffset? HighWaterUtc { get; private set; }

    public async Task SaveAsync(DateTimeOffset highWaterUtc, CancellationToken cancellationToken)
    {
        await MonitorStateFile.WriteAsync(_stateFilePath, new ClockState { HighWaterUtc = highWaterUtc }, cancellationToken);
        HighWaterUtc = highWaterUtc;
    }

    private sealed class ClockState
    {
        public DateTimeOffset? HighWaterUtc { get; set; }
    }
}
