using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.Core.Http;

/// <summary>
/// Bounded, jittered retry for *transient* transport failures and 5xx replies. Opt-in (not part of
/// the default chain): each caller wraps its own handler and chooses its own attempt bound.
/// </summary>
public sealed class TransientRetryHandler : DelegatingHandler
{
    private readonly int _maxAttempts;
    private readonly TimeSpan _baseBackoff;
    private readonly TimeSpan _maxBackoff;
    private readonly Random _random;

    public TransientRetryHandler(
        HttpMessageHandler? innerHandler = null,
        int maxAttempts = 3,
        TimeSpan? baseBackoff = null,
        TimeSpan? maxBackoff = null,
        Random? random = null) : base(innerHandler ?? new HttpClientHandler())
    {
        // A bound below 1 still makes one attempt.
        _maxAttempts = Math.Max(1, maxAttempts);
        _baseBackoff = baseBackoff ?? TimeSpan.FromMilliseconds(500);
        _maxBackoff = maxBackoff ?? TimeSpan.FromSeconds(5);
        _random = random ?? Random.Shared;
    }

    public static bool IsTransientStatus(HttpStatusCode statusCode)
    {
        // 502/503/504 = server error or gateway hiccup; 520-527 = Cloudflare edge/origin errors.
        var code = (int)statusCode;
        return code is >= 502 and <= 504 || code is >= 520 and <= 527;
    }

    public static bool IsTransientException(Exception exception)
    {
        // TaskCanceledException is not matched, so timeouts from HttpClient are not retried here.
        return exception is HttpRequestException or TimeoutException;
    }

    private TimeSpan CalculateJitteredBackoff(int attempt)
    {
        // Exponential ceiling capped at the bound, with full jitter across the window.
        var exponential = _baseBackoff.TotalMilliseconds * (1 << Math.Max(0, attempt - 1));
        var ceiling = Math.Min(_maxBackoff.TotalMilliseconds, exponential);
        return TimeSpan.FromMilliseconds(_random.NextDouble() * ceiling);
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        Exception? lastException = null;

        for (var attempt = 1; attempt <= _maxAttempts; attempt++)
        {
            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // On the last attempt a transient status is returned to the caller instead of
                // being dropped.
                if (IsTransientStatus(response.StatusCode) && attempt < _maxAttempts)
                {
                    // Disposed before the retry so the connection is released during the wait.
                    response.Dispose();
                    // The same request object is sent again, so content that can be read only once
                    // may not survive a retry.
                    await Task.Delay(CalculateJitteredBackoff(attempt), cancellationToken).ConfigureAwait(false);
                    continue;
                }

                return response;
            }
            catch (Exception exception) when (IsTransientException(exception) && attempt < _maxAttempts && !cancellationToken.IsCancellationRequested)
            {
                lastException = exception;
                await Task.Delay(CalculateJitteredBackoff(attempt), cancellationToken).ConfigureAwait(false);
            }
        }

        // Unreachable: the final attempt always returns its response or propagates its exception.
        if (lastException is not null)
        {
            throw lastException;
        }

        throw new InvalidOperationException("Unreachable in TransientRetryHandler.");
    }
}
