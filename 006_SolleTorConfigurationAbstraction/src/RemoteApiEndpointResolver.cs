/*
 * Picks the remote API base URL from three layers in priority order: a configured value, the
 * legacy value stored under the KeeperRS registry key, and a shipped default. Resolve is pure and
 * takes strings that were already read, so callers first read the legacy value with
 * ReadLegacyEnrolledBaseUrl and may blank it afterwards with ClearLegacyEnrolledBaseUrl. A legacy
 * value that points at a loopback or private-network host is treated as stale and skipped.
 */
using System.Net;
using System.Net.Sockets;

namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// Which layer supplied the effective remote API endpoint.
/// </summary>
public enum RemoteApiEndpointLayer
{
    Configured,
    LegacyEnrolled,
    ShippedDefault,
}

/// <summary>
/// Result of resolving the remote API base URL.
/// </summary>
public sealed record RemoteApiEndpointResolution(
    string BaseUrl,
    RemoteApiEndpointLayer Source,
    bool LegacyValueIsStale);

/// <summary>
/// Pure resolution of <c>HKLM\SOFTWARE\SolleTor\KeeperRS\RemoteApiBaseUrl</c> against the configured and shipped defaults.
/// </summary>
public static class RemoteApiEndpointResolver
{
    public const string ShippedDefaultBaseUrl = "https://api.solletor.example";

    public const string LegacyBaseUrlValueName = "RemoteApiBaseUrl";

    public static string? ReadLegacyEnrolledBaseUrl(IRegistryStore registry)
        => registry.ReadString("SOFTWARE\\SolleTor\\KeeperRS", LegacyBaseUrlValueName);

    /// <summary>
    /// Blanks the legacy HKLM value.
    /// Best-effort — failures are ignored.
    /// </summary>
    public static void ClearLegacyEnrolledBaseUrl(IRegistryStore registry)
    {
        try
        {
            registry.WriteString("SOFTWARE\\SolleTor\\KeeperRS", LegacyBaseUrlValueName, string.Empty);
        }
        catch (Exception)
        {
            // Non-elevated hosts cannot write HKLM policy values.
        }
    }

    public static RemoteApiEndpointResolution Resolve(
        string? configuredBaseUrl,
        string? legacyEnrolledBaseUrl,
        string? shippedDefaultBaseUrl = null)
    {
        var shipped = string.IsNullOrWhiteSpace(shippedDefaultBaseUrl)
            ? ShippedDefaultBaseUrl
            : shippedDefaultBaseUrl.Trim();

        var legacyIsStale = !string.IsNullOrWhiteSpace(legacyEnrolledBaseUrl)
                            && IsStaleLocalDevelopmentBaseUrl(legacyEnrolledBaseUrl);

        if (!string.IsNullOrWhiteSpace(configuredBaseUrl))
        {
            return new RemoteApiEndpointResolution(
                configuredBaseUrl.Trim(),
                RemoteApiEndpointLayer.Configured,
                legacyIsStale);
        }

        if (!string.IsNullOrWhiteSpace(legacyEnrolledBaseUrl) && !legacyIsStale)
        {
            return new RemoteApiEndpointResolution(
                legacyEnrolledBaseUrl.Trim(),
                RemoteApiEndpointLayer.LegacyEnrolled,
                LegacyValueIsStale: false);
        }

        return new RemoteApiEndpointResolution(
            shipped,
            RemoteApiEndpointLayer.ShippedDefault,
            legacyIsStale);
    }

    /// <summary>
    /// True when the value is plainly a developer/test host — loopback, localhost, or a private or link-local IP.
    /// </summary>
    public static bool IsStaleLocalDevelopmentBaseUrl(string? apiBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
            return false;

        // Trailing slashes are collapsed to a single one before parsing, and text that does not
        // parse as an absolute URI counts as not stale.
        if (!Uri.TryCreate(apiBaseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri))
            return false;

        if (uri.IsLoopback)
            return true;

        // Named hosts other than loopback are never stale; only literal IP addresses are checked
        // against the private ranges.
        if (IPAddress.TryParse(uri.Host, out var ip))
            return IsPrivate(ip);

        return false;
    }

    private static bool IsPrivate(IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal;
        }

        var octets = address.GetAddressBytes();
        if (octets.Length != 4)
            return false;

        return octets[0] switch
        {
            10 => true,
            172 => octets[1] is >= 16 and <= 31,
            192 => octets[1] == 168,
            169 => octets[1] == 254,
            _ => false,
        };
    }
}
