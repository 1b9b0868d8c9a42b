/*
 * Uploads usage and submits a request for a number of minutes against a target kind and tracking
 * key for a subject, returning the request result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.MR.Services;

public interface IRemoteTimeRequestSubmitter
{
    Task UploadUsageAsync(CancellationToken cancellationToken);

    Task<RemoteTimeRequestResult> SubmitTimeRequestAsync(
        string subjectPlatformId,
        string targetKind,
        string trackingKey,
        int requestedMinutes,
        CancellationToken cancellationToken);
}
