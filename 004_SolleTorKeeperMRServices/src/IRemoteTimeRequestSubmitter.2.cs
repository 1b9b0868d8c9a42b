namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Cross-machine time-request submission abstraction.
/// </summary>
public interface IRemoteTimeRequestSubmitter
{
    /// <summary>
    /// Uploads usage for the pairing scope.
    /// </summary>
    Task UploadUsageAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Submits a time request for <paramref name="trackingKey"/>.
    /// </summary>
    Task<RemoteTimeRequestResult> SubmitTimeRequestAsync(
        string subjectPlatformId,
        string targetKind,
        string trackingKey,
        int requestedMinutes,
        CancellationToken cancellationToken);
}
