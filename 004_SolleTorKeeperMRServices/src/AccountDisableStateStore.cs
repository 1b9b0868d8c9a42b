using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Remembers, in AccountDisableStateFilePath, which local accounts the device-lock fallback
/// disabled, so they can be re-enabled even after a restart.
/// </summary>
public sealed class AccountDisableStateStore
{
    private readonly string _stateFilePath;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly Dictionary<string, DisabledAccountRecord> _bySid = new(StringComparer.OrdinalIgnoreCase);

    public AccountDisableStateStore(IOptions<MonitoringOptions> options)
    {
        _stateFilePath = MonitoringPathResolver.ResolveFilePath(options.Value, options.Value.AccountDisableStateFilePath);
        foreach (var record in MonitorStateFile.Read<List<DisabledAccountRecord>>(_stateFilePath) ?? [])
        {
            if (!string.IsNullOrWhiteSpace(record.UserSid))
            {
                _bySid[record.UserSid] = record;
            }
        }
    }

    public IReadOnlyList<DisabledAccountRecord> GetDisabledAccounts()
    {
        lock (_bySid)
        {
            return _bySid.Values.ToArray();
        }
    }

    /// <summary>
    /// Drops the record of a re-enabled account; an account with no record leaves the file as it is.
    /// </summary>
    public async Task MarkEnabledAsync(string userSid, CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken);
        try
        {
            DisabledAccountRecord[] remaining;
            lock (_bySid)
            {
                if (!_bySid.Remove(userSid))
                {
                    return;
                }

                remaining = _bySid.Values.ToArray();
            }

            await MonitorStateFile.WriteAsync(_stateFilePath, remaining, cancellationToken);
        }
        finally
        {
            _mutex.Release();
        }
    }
}

public sealed class DisabledAccountRecord
{
    public string UserSid { get; set; } = string.Empty;
}

/// <summary>
/// The accounts one startup reconcile re-enabled, split by cause, and those it left disabled.
/// </summary>
public sealed record AccountDisableReconcileResult(
    IReadOnlyList<string> ReenabledFeatureOff,
    IReadOnlyList<string> ReenabledOrphaned,
    IReadOnlyList<string> KeptDisabled)
{
    public static AccountDisableReconcileResult Empty { get; } = new([], [], []);
}
