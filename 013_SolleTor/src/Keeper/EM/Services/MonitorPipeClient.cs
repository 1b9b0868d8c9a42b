using SolleTor.Monitor.Contracts;
using SolleTor.Monitor.NamedPipes;

namespace SolleTor.Keeper.EM.Services;

/// <summary>
/// The app's one client of the MR service's pipe: the runtime subscribes through it, and the
/// child's time requests and guidance answers go out through it.
/// </summary>
public static class MonitorPipeClient
{
    public static NamedPipeCompanionClient Client { get; } = new(pipeName: CompanionPipeContracts.PipeName);

    /// <summary>
    /// Asks the service for <paramref name="requestedMinutes"/> more minutes of
    /// <paramref name="trackingKey"/>. Null when the service could not be reached.
    /// </summary>
    public static Task<CompanionPipeResponse?> SendScreenTimeRequestAsync(
        string trackingKey,
        int requestedMinutes,
        CancellationToken cancellationToken)
    {
        return Client.SendAsync(new CompanionPipeRequest
        {
            Command = "request_screen_time",
            TrackingKey = trackingKey,
            RequestedMinutes = requestedMinutes
        }, cancellationToken);
    }
}
