using System.Linq;
using System.Reflection;
using System.Text;

namespace SolleTor.Keeper.Core.Http;

/// <summary>
/// The service root path segment, read from the assembly metadata. The path
/// carries a second segment identifying which client a request came from.
/// </summary>
public static class SolleTorApiBasePath
{
    public const string MetadataKey = "SolleTorApiBasePath";

    /// <summary>
    /// Throws at type initialization unless exactly one metadata entry carries this key.
    /// </summary>
    public static string Value { get; } = typeof(SolleTorApiBasePath)
        .Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == MetadataKey)
        .Value!;

    /// <summary><c>ftk-&lt;component&gt;-w-&lt;version&gt;</c>, with <c>unknown</c> when no version is left.</summary>
    public static string ClientTag(string component, string version)
    {
        // Build metadata after '+' is dropped: "1.2.3+abc" becomes "1.2.3"; a null version becomes
        // empty and then "unknown".
        var bare = (version ?? "").Split('+', 2)[0];
        var clientVersion = Segment(bare);
        return "ftk-" + Segment(component) + "-w-" + (clientVersion.Length == 0 ? "unknown" : clientVersion);
    }

    public static Uri ApiRoot(Uri origin, string clientTag)
    {
        // Value is appended straight after the trimmed origin, so it must carry its own leading
        // '/'.
        return new Uri(origin.AbsoluteUri.TrimEnd('/') + Value + "/" + clientTag + "/");
    }

    private static string Segment(string value)
    {
        var builder = new StringBuilder(value.Length);
        var lowered = value.Trim().ToLowerInvariant();
        for (var i = 0; i < lowered.Length; i++)
        {
            var c = lowered[i];
            // Anything other than ASCII letters, digits, '-' and '.' becomes '-', e.g. "My App"
            // becomes "my-app".
            builder.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '-');
        }

        return builder.ToString();
    }
}
