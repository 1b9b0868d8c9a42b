using System.Diagnostics;
using System.Net.Http;
using System.Text;
using SolleTor.Keeper.Core.Http;

namespace SolleTor.Keeper.Core.Beacon;

/// <summary>
/// Anonymous, best-effort event counter. One send is one GET of
/// <c>{origin}/beacon/{product}/{version}/{seconds since start}/{event}/{event}...</c>; the server
/// counts the event codes and may answer with a plain-text switch (such as "on" or "off"), kept in
/// <see cref="Run"/>. A failed send is dropped, never queued or retried.
/// </summary>
public sealed class KeeperBeacon
{
    public const string Off = "off";

    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient? _client;
    private readonly string _product;
    private readonly string _version;
    private readonly long _startedAt = Stopwatch.GetTimestamp();

    /// <summary>
    /// The origin comes from the caller's API base-URL setting; a null origin makes every send a
    /// no-op.
    /// </summary>
    public KeeperBeacon(
        Uri? origin,
        string product,
        string? version,
        string userAgent,
        HttpMessageHandler? transport = null,
        TimeSpan? timeout = null)
    {
        Origin = origin;
        _product = Field(product);
        // Build metadata after '+' is dropped, as in the client tag: "1.2.3+abc" is sent as "1.2.3".
        var bare = (version ?? string.Empty).Split('+', 2)[0].Trim();
        _version = bare.Length == 0 ? "unknown" : Uri.EscapeDataString(bare);
        if (origin is not null)
        {
            _client = new HttpClient(new UserAgentHandler(userAgent, transport ?? new HttpClientHandler()))
            {
                BaseAddress = origin,
                Timeout = timeout ?? RequestTimeout
            };
        }
    }

    public Uri? Origin { get; }

    /// <summary>The server's last answer to a send; <see cref="Off"/> until one arrives.</summary>
    public string Run { get; private set; } = Off;

    /// <summary>The scheme, host and port of an API base URL; null when it is not an http(s) URL.</summary>
    public static Uri? OriginFor(string? baseUrl)
    {
        return Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? new Uri(uri.GetLeftPart(UriPartial.Authority) + "/")
            : null;
    }

    /// <summary>
    /// The website origin of an API base URL: an "api." host becomes "www."; any other host, such
    /// as a local stand-in server, is its own website.
    /// </summary>
    public static Uri? WwwOrigin(string? apiBaseUrl)
    {
        if (OriginFor(apiBaseUrl) is not { } origin)
        {
            return null;
        }

        return origin.Host.StartsWith("api.", StringComparison.OrdinalIgnoreCase)
            ? new UriBuilder(origin) { Host = "www." + origin.Host[4..] }.Uri
            : origin;
    }

    /// <summary>
    /// A value made safe inside an event code: lowercase ASCII letters, digits and '-', anything
    /// else as '-'; a blank value reads "q" (unknown).
    /// </summary>
    public static string Field(string? value)
    {
        var builder = new StringBuilder();
        foreach (var c in (value ?? string.Empty).Trim().ToLowerInvariant())
        {
            builder.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        }

        var field = builder.ToString().Trim('-');
        return field.Length == 0 ? "q" : field;
    }

    public string PathFor(IReadOnlyList<string> eventCodes, TimeSpan sinceStart)
    {
        var seconds = (long)Math.Max(0, sinceStart.TotalSeconds);
        return $"/beacon/{_product}/{_version}/{seconds}/" + string.Join("/", eventCodes.Select(Uri.EscapeDataString));
    }

    /// <summary>True when the server accepted the events; never throws.</summary>
    public async Task<bool> Send(params string[] eventCodes)
    {
        if (_client is null || eventCodes.Length == 0)
        {
            return false;
        }

        try
        {
            using var response = await _client
                .GetAsync(PathFor(eventCodes, Stopwatch.GetElapsedTime(_startedAt)))
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var answer = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim();
            if (answer.Length > 0)
            {
                Run = answer;
            }

            return true;
        }
        catch (Exception)
        {
            // Transport failures and timeouts are dropped: the beacon must never fail its caller.
            return false;
        }
    }

    /// <summary>
    /// Sends from the thread pool, so a caller that blocks on the task while its process exits
    /// cannot deadlock on its own synchronization context.
    /// </summary>
    public Task SendAtExit(params string[] eventCodes) => Task.Run(() => Send(eventCodes));
}
