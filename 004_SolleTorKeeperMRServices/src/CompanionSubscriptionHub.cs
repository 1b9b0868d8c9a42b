namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Wakes the companion subscriptions of the pipe: each subscription registers for its user, and a
/// signal for that user (or for everyone) lets its next WaitAsync return so it sends a fresh
/// response. Signals coalesce: several signals before a wait wake it once.
/// </summary>
public sealed class CompanionSubscriptionHub
{
    private readonly object _gate = new();
    private readonly List<Registration> _registrations = [];

    public Registration Register(string userSid, int sessionId)
    {
        var registration = new Registration(userSid);
        lock (_gate)
        {
            _registrations.Add(registration);
        }

        return registration;
    }

    public void Unregister(Registration registration)
    {
        lock (_gate)
        {
            _registrations.Remove(registration);
        }
    }

    /// <summary>
    /// User SIDs are compared without regard to case.
    /// </summary>
    public void Signal(string userSid)
    {
        foreach (var registration in Snapshot())
        {
            if (string.Equals(registration.UserSid, userSid, StringComparison.OrdinalIgnoreCase))
            {
                registration.Signal();
            }
        }
    }

    public void SignalAll()
    {
        foreach (var registration in Snapshot())
        {
            registration.Signal();
        }
    }

    private Registration[] Snapshot()
    {
        lock (_gate)
        {
            return _registrations.ToArray();
        }
    }

    public sealed class Registration
    {
        private readonly SemaphoreSlim _signal = new(0, 1);

        internal Registration(string userSid)
        {
            UserSid = userSid;
        }

        public string UserSid { get; }

        /// <summary>
        /// True when a signal arrived, false when the timeout passed first.
        /// </summary>
        public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return _signal.WaitAsync(timeout, cancellationToken);
        }

        internal void Signal()
        {
            try
            {
                _signal.Release();
            }
            catch (SemaphoreFullException)
            {
                // Already signalled and not yet awaited.
            }
        }
    }
}
