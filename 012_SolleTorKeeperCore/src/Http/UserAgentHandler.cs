using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolleTor.Keeper.Core.Http;

/// <summary>
/// The `User-Agent` each native client presents, built from the product, its version and the operating system.
/// </summary>
public static class SolleTorUserAgent
{
    public const string MrProduct = "solletor-keeper-win-mr";
    public const string KeeperProduct = "solletor-keeper-windows";
    public const string NmhProduct = "solletor-keeper-win-nmh";

    /// <summary>
    /// Example: "solletor-keeper-windows/1.0 (Windows NT 10.0.22631; X64; host)"; a blank version
    /// gives "unknown".
    /// </summary>
    public static string Build(string product, string version, string? host = null)
    {
        var os = Environment.OSVersion.Version;
        var builder = new StringBuilder()
            .Append("Windows NT ").Append(os.Major).Append('.').Append(os.Minor).Append('.').Append(os.Build)
            .Append("; ").Append(RuntimeInformation.OSArchitecture);
        if (!string.IsNullOrWhiteSpace(host))
        {
            builder.Append("; ").Append(Token(host!));
        }

        var clientVersion = string.IsNullOrWhiteSpace(version) ? "unknown" : Token(version);
        return $"{product}/{clientVersion} ({builder})";
    }

    public static string? VersionOf(Assembly assembly)
    {
        // The informational version is preferred and may include a "+metadata" suffix; the
        // assembly version is the fallback.
        return assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString();
    }

    private static string Token(string value)
    {
        var builder = new StringBuilder(value.Length);
        var trimmed = value.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // Keeps only RFC 7230 token characters so a value cannot break the header's
            // product/comment syntax.
            builder.Append(char.IsAsciiLetterOrDigit(c) || "!#$%&'*+-.^_`|~".Contains(c) ? c : '-');
        }

        return builder.ToString();
    }
}

/// <summary>
/// Applies a client-wide `User-Agent` to every request. A per-request header outranks
/// `DefaultRequestHeaders` in `HttpClient`, so a default alone is not a guarantee.
/// </summary>
public sealed class UserAgentHandler : DelegatingHandler
{
    private readonly string _userAgent;

    public UserAgentHandler(string userAgent, HttpMessageHandler innerHandler) : base(innerHandler)
    {
        // Rejected here so a blank header cannot be sent on every request.
        if (string.IsNullOrWhiteSpace(userAgent))
        {
            throw new ArgumentException("A User-Agent value is required.", nameof(userAgent));
        }

        _userAgent = userAgent;
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        request.Headers.UserAgent.Clear();
        // Added without validation so the prebuilt string is sent exactly as built, not reparsed
        // into product tokens.
        request.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
        return base.SendAsync(request, cancellationToken);
    }
}
