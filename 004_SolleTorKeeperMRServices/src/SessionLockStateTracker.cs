using System.Collections.Concurrent;
using System.ServiceProcess;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Remembers each session's lock state from the session-change notices the Service Control Manager
/// sends the service, and wakes the monitoring loop when a session logs on or unlocks. A session
/// it has heard nothing about is unknown here.
/// </summary>
public sealed class SessionLockStateTracker
{
    private readonly ConcurrentDictionary<int, bool> _lockedBySession = new();
    private readonly SessionActivationSignal _sessionSignal;

    public SessionLockStateTracker(SessionActivationSignal sessionSignal)
    {
        _sessionSignal = sessionSignal;
    }

    public void OnSessionChange(int sessionId, SessionChangeReason reason)
    {
        switch (reason)
        {
            case SessionChangeReason.SessionLock:
                _lockedBySession[sessionId] = true;
                break;
            case SessionChangeReason.SessionUnlock:
            case SessionChangeReason.SessionLogon:
                _lockedBySession[sessionId] = false;
                _sessionSignal.Signal();
                break;
            case SessionChangeReason.SessionLogoff:
                _lockedBySession.TryRemove(sessionId, out _);
                break;
        }
    }

    public bool TryGetLocked(int sessionId, out bool isLocked) => _lockedBySession.TryGetValue(sessionId, out isLocked);
}
