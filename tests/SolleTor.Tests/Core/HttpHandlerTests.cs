using System.Net;
using SolleTor.Keeper.Core.Http;

namespace SolleTor.Tests.Core;

/// <summary>Answers each request with the given function and keeps what it was sent.</summary>
internal sealed class RecordingHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }
}

public sealed class HttpHandlerTests
{
    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, 3)]
    [InlineData((HttpStatusCode)522, 3)]
    [InlineData(HttpStatusCode.InternalServerError, 1)]
    public async Task RetryHandlerRetriesOnlyTransientStatuses(HttpStatusCode status, int expectedAttempts)
    {
        var inner = new RecordingHandler(_ => new HttpResponseMessage(status));
        using var client = new HttpClient(new TransientRetryHandler(inner, maxAttempts: 3, baseBackoff: TimeSpan.Zero));

        using var response = await client.GetAsync("http://localhost/v1/x");

        Assert.Equal(expectedAttempts, inner.Requests.Count);
        Assert.Equal(status, response.StatusCode);
    }

    [Fact]
    public async Task RetryHandlerReturnsTheFirstSuccess()
    {
        var attempts = 0;
        var inner = new RecordingHandler(_ => ++attempts == 1
            ? throw new HttpRequestException("reset")
            : new HttpResponseMessage(HttpStatusCode.OK));
        using var client = new HttpClient(new TransientRetryHandler(inner, baseBackoff: TimeSpan.Zero));

        using var response = await client.GetAsync("http://localhost/v1/x");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(2, attempts);
    }

    [Fact]
    public async Task ClientChainStampsUserAgentAndApiVersionAndRecordsAMissingStampOnce()
    {
        var recorded = new List<ApiVersionMismatch>();
        var recorder = new ApiVersionMismatchRecorder(mismatch => { recorded.Add(mismatch); return Task.CompletedTask; });
        var inner = new RecordingHandler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        using var client = new HttpClient(new UserAgentHandler("solletor-keeper-windows/1.0 (x)", new ApiVersionHandler(recorder, inner)));

        for (var i = 0; i < 2; i++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/v1/parent/children?a=1");
            request.Headers.TryAddWithoutValidation("Api-Version", "old");
            request.Headers.TryAddWithoutValidation("User-Agent", "other");
            using var _ = await client.SendAsync(request);
        }

        var sent = inner.Requests[0];
        Assert.Equal(["2026-10-30"], sent.Headers.GetValues("Api-Version"));
        Assert.Equal("solletor-keeper-windows/1.0 (x)", sent.Headers.UserAgent.ToString());
        var mismatch = Assert.Single(recorded);
        Assert.Null(mismatch.Served);
        Assert.Equal("/api/v1/parent/children", mismatch.Path);
    }

    [Fact]
    public void ApiRootCarriesTheBuiltInBasePathAndClientTag()
    {
        var root = SolleTorApiBasePath.ApiRoot(new Uri("http://127.0.0.1:5080/"), SolleTorApiBasePath.ClientTag("Keeper App", "1.2.3+abc"));

        Assert.Equal("http://127.0.0.1:5080/api/ftk-keeper-app-w-1.2.3/", root.AbsoluteUri);
    }
}
