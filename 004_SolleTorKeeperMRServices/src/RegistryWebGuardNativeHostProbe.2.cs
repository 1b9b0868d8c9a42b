using System.Text.Json;
using SolleTor.Keeper.MR.Abstractions;
using Microsoft.Win32;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Decides, for each browser family, whether the native-messaging host a SolleTor extension would
/// talk through is actually reachable from its machine-level registration.
///
/// The registration names a manifest, and the manifest names the host's <c>path</c>. When that
/// path is gone the extension's <c>connectNative</c> fails, so it beats nowhere. This probe lets
/// that case be recognised as "the host is unavailable" rather than "definitely not installed".
///
/// Read-only, and resolved from machine configuration rather than arguments so no caller can be
/// steered into probing an arbitrary path.
/// </summary>
public sealed class RegistryWebGuardNativeHostProbe : IWebGuardNativeHostProbe
{
    /// <summary>
    /// Each browser family keeps its native-host registration under its own key; Firefox is listed
    /// here even though the supervision rules do not supervise it.
    /// </summary>
    private static readonly Dictionary<string, string> RegistrationKeyByBrowser =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["edge"] = "Software\\Microsoft\\Edge\\NativeMessagingHosts\\com.solletor.webguard",
            ["chrome"] = "Software\\Google\\Chrome\\NativeMessagingHosts\\com.solletor.webguard",
            ["brave"] = "Software\\BraveSoftware\\Brave-Browser\\NativeMessagingHosts\\com.solletor.webguard",
            ["firefox"] = "Software\\Mozilla\\NativeMessagingHosts\\com.solletor.webguard"
        };

    internal static string? RegistrationKeyFor(string browserId)
    {
        return RegistrationKeyByBrowser.TryGetValue(browserId ?? string.Empty, out var key) ? key : null;
    }

    public bool IsHealthy(string browserId)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var key = RegistrationKeyFor(browserId);
        if (key is null)
        {
            return false;
        }

        try
        {
            // Only the machine-wide hive is read; a registration under the current user is never
            // seen, so it counts as unhealthy.
            using var registration = Registry.LocalMachine.OpenSubKey(key);
            // The key's default value holds the manifest path; a missing key, a non-string value
            // or a missing file all mean unhealthy.
            if (registration?.GetValue(null) is not string manifestPath
                || string.IsNullOrWhiteSpace(manifestPath)
                || !File.Exists(manifestPath))
            {
                return false;
            }

            using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (!manifest.RootElement.TryGetProperty("path", out var pathElement)
                || pathElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var exePath = pathElement.GetString();
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return false;
            }

            // A relative host path is resolved against the manifest's folder, not the service's
            // working directory.
            if (!Path.IsPathRooted(exePath))
            {
                var manifestDirectory = Path.GetDirectoryName(manifestPath);
                if (string.IsNullOrWhiteSpace(manifestDirectory))
                {
                    return false;
                }

                exePath = Path.Combine(manifestDirectory, exePath);
            }

            return File.Exists(exePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
