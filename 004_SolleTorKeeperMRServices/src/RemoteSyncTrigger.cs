namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Wakes the remote sync worker before its next scheduled pass; a woken pass runs at once, even in
/// idle mode. Requests coalesce, so several before one wait wake it once.
/// </summary>
public sealed class RemoteSyncTrigger
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>True when a sync was requested, false when the timeout passed first.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return _signal.WaitAsync(timeout, cancellationToken);
    }

    public void Request()
    {
        try
        {
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }
}
