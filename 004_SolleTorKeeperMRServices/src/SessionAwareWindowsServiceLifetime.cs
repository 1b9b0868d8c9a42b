using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The Windows-service lifetime that also asks the Service Control Manager for session-change
/// notices (logon, logoff, lock, unlock) and hands them to the SessionLockStateTracker.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SessionAwareWindowsServiceLifetime : WindowsServiceLifetime
{
    private readonly SessionLockStateTracker _sessionLockStateTracker;

    public SessionAwareWindowsServiceLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        SessionLockStateTracker sessionLockStateTracker)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        CanHandleSessionChangeEvent = true;
        _sessionLockStateTracker = sessionLockStateTracker;
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        base.OnSessionChange(changeDescription);
        _sessionLockStateTracker.OnSessionChange(changeDescription.SessionId, changeDescription.Reason);
    }
}
