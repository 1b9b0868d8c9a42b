using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolleTor.Keeper.Core.Http;

/// <summary>
/// A reply that did not carry the pinned `Api-Version` stamp. `Classify` compares the reply's joined header values,
/// so a stamp split across several values is seen as a whole.
/// </summary>
public sealed record ApiVersionMismatch(
    string Requested,
    string? Served,
    string Method,
    string Path,
    int Status)
{
    /// <summary>
    /// Keys are lowercase snake names for the JSONL log; Served stays null when the header was
    /// absent.
    /// </summary>
    public IReadOnlyDictionary<string, object?> ToPayload() => new Dictionary<string, object?>
    {
        ["requested"] = Requested,
        ["served"] = Served,
        ["method"] = Method,
        ["path"] = Path,
        ["status"] = Status
    };

    /// <summary>Writes each mismatch to the transaction log under the given kind.</summary>
    public static Func<ApiVersionMismatch, Task> JsonlSink(JsonlTransactionLog log, string kind)
    {
        ArgumentNullException.ThrowIfNull(log);
        // The sink writes synchronously and returns a completed task.
        return mismatch =>
        {
            log.Write("api_version_mismatch", kind, mismatch.ToPayload());
            return Task.CompletedTask;
        };
    }
}

/// <summary>
/// Records a reply without the stamp once per recorder lifetime, and a reply with a wrong stamp once per distinct
/// served value, so repeated mismatches cannot flood the log while each transition stays visible.
/// </summary>
public sealed class ApiVersionMismatchRecorder
{
    private readonly Func<ApiVersionMismatch, Task> _record;
    private readonly object _gate = new();
    private readonly HashSet<string> _recordedValues = new(StringComparer.Ordinal);
    private bool _recordedAbsent;

    /// <summary>
    /// A null record is allowed; ObserveAsync then records nothing.
    /// </summary>
    public ApiVersionMismatchRecorder(Func<ApiVersionMismatch, Task> record)
    {
        _record = record;
    }

    /// <summary>Classifies a reply by its assembled stamp. `null` means the pin held.</summary>
    public static ApiVersionMismatch? Classify(HttpRequestMessage request, HttpResponseMessage response)
    {
        string? served = null;
        if (response.Headers.TryGetValues("Api-Version", out var values))
        {
            // Several header values join with ", ", so two values such as "2026-10-30" and "x"
            // never equal the pin and count as a mismatch.
            served = string.Join(", ", values);
        }

        if (string.Equals(served, "2026-10-30", StringComparison.Ordinal))
        {
            return null;
        }

        return new ApiVersionMismatch(
            "2026-10-30",
            served,
            request.Method.Method,
            PathWithoutQuery(request.RequestUri),
            (int)response.StatusCode);
    }

    public async Task ObserveAsync(HttpRequestMessage request, HttpResponseMessage response)
    {
        var mismatch = Classify(request, response);
        // The claim is taken before recording, so a sink that throws still uses up that served
        // value.
        if (mismatch is null || !TryClaim(mismatch.Served) || _record is null)
        {
            return;
        }

        try
        {
            await _record(mismatch).ConfigureAwait(false);
        }
        catch
        {
            // The caller's sink must never break the request that triggered it.
        }
    }

    /// <summary>
    /// Lock-guarded so concurrent replies cannot both claim the same first occurrence.
    /// </summary>
    private bool TryClaim(string? served)
    {
        lock (_gate)
        {
            if (served is null)
            {
                if (_recordedAbsent)
                {
                    return false;
                }

                _recordedAbsent = true;
                return true;
            }

            return _recordedValues.Add(served);
        }
    }

    private static string PathWithoutQuery(Uri? uri)
    {
        if (uri is null)
        {
            return string.Empty;
        }

        // An absolute URI's AbsolutePath already excludes the query and fragment.
        if (uri.IsAbsoluteUri)
        {
            return uri.AbsolutePath;
        }

        var original = uri.OriginalString;
        // A relative URI keeps its original text, so the query and fragment are cut by hand:
        // "v1/x?a=1" becomes "v1/x".
        var cut = original.IndexOfAny(['?', '#']);
        return cut < 0 ? original : original[..cut];
    }
}

/// <summary>
/// Stamps every request this client sends with the pinned version, replacing an inherited value rather than trusting
/// it (`HttpClient` default headers are overridden by per-request ones, so a bare default could be shadowed).
/// Observes, and never rewrites, the reply.
/// </summary>
public sealed class ApiVersionHandler : DelegatingHandler
{
    private readonly ApiVersionMismatchRecorder _recorder;

    public ApiVersionHandler(ApiVersionMismatchRecorder recorder, HttpMessageHandler innerHandler) : base(innerHandler)
    {
        _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Removing first ensures exactly one value is sent even when the caller set its own.
        request.Headers.Remove("Api-Version");
        request.Headers.TryAddWithoutValidation("Api-Version", "2026-10-30");

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Observation runs before the response is returned and never alters it.
        await _recorder.ObserveAsync(request, response).ConfigureAwait(false);
        return response;
    }
}
