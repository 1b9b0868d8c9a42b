using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Keeps each user's device-lock cycle in DeviceLockStateFilePath so a service restart does not
/// hand out a fresh unlock grace. The file is read once, when the store is created.
/// </summary>
public sealed class DeviceLockStateStore
{
    private readonly string _stateFilePath;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly IReadOnlyList<PersistedDeviceLockState> _loaded;

    public DeviceLockStateStore(IOptions<MonitoringOptions> options)
    {
        _stateFilePath = MonitoringPathResolver.ResolveFilePath(options.Value, options.Value.DeviceLockStateFilePath);
        _loaded = MonitorStateFile.Read<List<PersistedDeviceLockState>>(_stateFilePath) ?? [];
    }

    public IReadOnlyList<PersistedDeviceLockState> GetLoadedStates() => _loaded;

    /// <summary>
    /// Replaces the whole file with the given states.
    /// </summary>
    public async Task SaveAsync(IReadOnlyCollection<PersistedDeviceLockState> states, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            await MonitorStateFile.WriteAsync(_stateFilePath, states, cancellationToken);
        }
        finally
        {
            _mutex.Release();
        }
    }
}

/// <summary>
/// One user's lock cycle as saved; Phase holds the coordinator's phase name.
/// </summary>
public sealed class PersistedDeviceLockState
{
    public string UserSid { get; set; } = string.Empty;

    public string UsageDate { get; set; } = string.Empty;

    public string Phase { get; set; } = string.Empty;

    public int UnlockCount { get; set; }

    public int Generation { get; set; }

    public DateTimeOffset LockAtUtc { get; set; }

    public int? PausedGraceRemainingSeconds { get; set; }

    public string TrackingKey { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}
