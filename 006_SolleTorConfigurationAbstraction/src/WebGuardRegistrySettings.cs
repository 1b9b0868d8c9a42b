/*
 * Reads four WebGuard values from one fixed registry key through IRegistryStore and substitutes a
 * default for each value that is missing or blank.
 */
namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// Pure reader for the agent's WebGuard configuration keys under
/// <c>HKLM\SOFTWARE\SolleTor\KeeperRS</c>, on top of
/// <see cref="IRegistryStore"/>.
/// </summary>
public sealed record WebGuardRegistrySettings(
    string ExtensionId,
    string UpdateUrl,
    string ConfiguredNmhManifestDir,
    string ChromeCloudEnrollmentToken)
{
    public static WebGuardRegistrySettings Read(IRegistryStore registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        return new WebGuardRegistrySettings(
            ReadOrDefault(registry, "WebGuardExtensionId", "YOUR_WEBGUARD_EXTENSION_ID"),
            ReadOrDefault(registry, "WebGuardUpdateUrl", "https://solletor.com/webguard/update.xml"),
            ReadOrDefault(registry, "WebGuardNmhManifestDir", string.Empty),
            ReadOrDefault(registry, "ChromeCloudEnrollmentToken", string.Empty));
    }

    private static string ReadOrDefault(IRegistryStore registry, string valueName, string fallback)
    {
        var value = registry.ReadString(
            @"SOFTWARE\SolleTor\KeeperRS",
            valueName);
        // A null, empty or whitespace-only result yields the fallback, and a non-blank value is
        // returned untrimmed. The empty fallbacks mean, for example, that an unset token passed on
        // to Build produces no enrollment entries.
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
