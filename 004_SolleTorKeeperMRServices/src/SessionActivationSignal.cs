namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Lets the monitoring loop wake early when a user session becomes active, instead of sleeping out
/// its tick interval. Signals coalesce, so several before one wait wake it once.
/// </summary>
public sealed class SessionActivationSignal
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>
    /// True when a session was activated, false when the timeout passed first.
    /// </summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return _signal.WaitAsync(timeout, cancellationToken);
    }

    /// <summary>
    /// Raised by whoever sees a session log on or unlock.
    /// </summary>
    public void Signal()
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
