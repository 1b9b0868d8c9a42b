using System.Text.Json;
using Microsoft.Win32;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Production <see cref="IWebGuardNativeHostProbe"/>: reads the browser's HKLM
/// <c>NativeMessagingHosts</c> key, then validates that the manifest it names is real — it reads &amp;
/// parses the manifest file and confirms the <c>path</c> executable exists on disk. Registry
/// <em>presence</em> alone isn't enough: a key can survive its binary.
/// </summary>
public sealed class RegistryWebGuardNativeHostProbe : IWebGuardNativeHostProbe
{
    private static readonly Dictionary<string, string> RegistrationKeyByBrowser = new(StringComparer.OrdinalIgnoreCase)
    {
        ["edge"] = @"Software\Microsoft\Edge\NativeMessagingHosts\com.solletor.webguard",
        ["chrome"] = @"Software\Google\Chrome\NativeMessagingHosts\com.solletor.webguard",
        ["brave"] = @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\com.solletor.webguard",
        ["firefox"] = @"Software\Mozilla\NativeMessagingHosts\com.solletor.webguard",
    };

    /// <summary>
    /// The registration key path for a browser identity (<c>"edge"</c> …), or <c>null</c> for an unknown
    /// identity. Internal so the per-browser key mapping is unit-testable without a real registry hive.
    /// </summary>
    internal static string? RegistrationKeyFor(string browserId)
    {
        // A null id becomes empty and so maps to null; lookup ignores case, so "Edge" and "edge"
        // share a key.
        return RegistrationKeyByBrowser.TryGetValue(browserId ?? string.Empty, out var key) ? key : null;
    }

    public bool IsHealthy(string browserId)
    {
        // Registry is Windows-only; elsewhere the host reports unhealthy rather than throwing.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        if (RegistrationKeyFor(browserId) is not { } registrationKey)
        {
            return false;
        }

        try
        {
            // HKLM only: a host registered just for the current user is reported unhealthy.
            using var key = Registry.LocalMachine.OpenSubKey(registrationKey);
            // The key's default value holds the manifest path; a missing key, a non-string value
            // or a vanished manifest file all mean unhealthy.
            if (key?.GetValue(null) is not string manifestPath
                || string.IsNullOrWhiteSpace(manifestPath)
                || !File.Exists(manifestPath))
            {
                return false;
            }

            using var json = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = json.RootElement;
            // The manifest must have a string "path"; a missing or non-string value fails rather
            // than throwing.
            if (!root.TryGetProperty("path", out var pathElement) || pathElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var executablePath = pathElement.GetString();
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return false;
            }

            // A relative "path" resolves against the manifest's own directory.
            if (!Path.IsPathRooted(executablePath))
            {
                var manifestDir = Path.GetDirectoryName(manifestPath);
                if (string.IsNullOrWhiteSpace(manifestDir))
                {
                    return false;
                }

                executablePath = Path.Combine(manifestDir, executablePath);
            }

            // Existence is the only check on the executable; its contents are not inspected.
            return File.Exists(executablePath);
        }
        catch (Exception exception) when (exception is IOException
                                              or UnauthorizedAccessException
                                              or JsonException
                                              or System.Security.SecurityException)
        {
            return false;
        }
    }
}
