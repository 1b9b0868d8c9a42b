/*
 * Turns resolved manifest paths, extension IDs, an update URL and an optional enrollment token
 * into a flat list of key, value name, data and kind entries, and maps such entries back to
 * browsers. Build always emits the Chromium-family registrations and lockdown policies, then
 * appends the Firefox, force-install and enrollment entries only when their inputs are present.
 * WebGuardBrowsers ties each browser to its policy, forcelist and native-host key constants.
 * HasWebGuardEntries and BrowserOf both read that table, so a key added to Build needs a matching
 * row there to be recognised.
 */
namespace SolleTor.Configuration.Abstractions;

/// <summary>
/// Pure, OS-independent planning for the managed (per-machine) browser
/// policies. Given the on-disk paths and resolved identifiers it produces the
/// exact set of <see cref="ManagedPolicyEntry"/> the agent must materialise:
///
/// * Native-messaging-host registration (Chrome / Edge / Brave / Firefox) so the
///   browser launches the WebGuard dispatcher.
/// * DoH off, DevTools lockdown and private-browsing blocks, per browser.
/// * Per-machine extension force-install (Chrome / Edge / Brave).
/// * Chrome cloud-management enrollment, including enrollmentMandatory so a
///   failed CBCM enrollment fails closed instead of silently weakening WebGuard.
///
/// There is no Win32 / <c>Microsoft.Win32.Registry</c> reference here by design.
/// </summary>
public static class ManagedBrowserPolicyPlan
{
    public const string ChromePolicyKey = @"Software\Policies\Google\Chrome";
    public const string EdgePolicyKey = @"Software\Policies\Microsoft\Edge";
    public const string FirefoxPolicyKey = @"Software\Policies\Mozilla\Firefox";
    public const string BravePolicyKey = @"Software\Policies\BraveSoftware\Brave";
    public const string FirefoxDohKey = @"Software\Policies\Mozilla\Firefox\DNSOverHTTPS";
    public const string ChromeNmhKey = @"Software\Google\Chrome\NativeMessagingHosts\com.solletor.webguard";
    public const string EdgeNmhKey = @"Software\Microsoft\Edge\NativeMessagingHosts\com.solletor.webguard";
    public const string FirefoxNmhKey = @"Software\Mozilla\NativeMessagingHosts\com.solletor.webguard";
    public const string BraveNmhKey = @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts\com.solletor.webguard";
    public const string ChromeForcelistKey = @"Software\Policies\Google\Chrome\ExtensionInstallForcelist";
    public const string EdgeForcelistKey = @"Software\Policies\Microsoft\Edge\ExtensionInstallForcelist";
    public const string BraveForcelistKey = @"Software\Policies\BraveSoftware\Brave\ExtensionInstallForcelist";

    /// <summary>
    /// These value names are written under ChromePolicyKey, and only when a non-blank enrollment
    /// token is supplied.
    /// </summary>
    public const string ChromeCloudEnrollmentTokenValueName = "CloudManagementEnrollmentToken";
    public const string ChromeCloudEnrollmentMandatoryValueName = "CloudManagementEnrollmentMandatory";

    /// <summary>
    /// Returns true only when the browser's native-host key appears among the entries and, for a
    /// browser with a forcelist key, that key appears too; comparisons ignore case. Firefox has no
    /// forcelist key, so its native-host entry alone is enough. For example, Build output with a
    /// blank EdgeExtensionId holds EdgeNmhKey but no EdgeForcelistKey, so the Edge check returns
    /// false.
    /// </summary>
    public static bool HasWebGuardEntries(
        IEnumerable<ManagedPolicyEntry> entries, WebGuardBrowserKeys browser)
    {
        // The key paths are copied into a list so the entries sequence is enumerated once,
        // although it is searched twice.
        var keyPaths = entries.Select(entry => entry.KeyPath).ToList();
        return keyPaths.Contains(browser.NmhKey, StringComparer.OrdinalIgnoreCase)
            && (browser.ForcelistKey is null
                || keyPaths.Contains(browser.ForcelistKey, StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Returns the name of the first table row whose native-host key or policy key equals the
    /// entry's key, or whose policy key is a parent of it; otherwise returns null. The appended
    /// backslash limits the prefix test to real subkeys, so FirefoxDohKey maps to "firefox" and
    /// ChromeForcelistKey maps to "chrome", while a sibling key whose name merely starts with the
    /// Chrome policy path does not match.
    /// </summary>
    public static string? BrowserOf(ManagedPolicyEntry entry)
        => WebGuardBrowsers.FirstOrDefault(browser =>
                string.Equals(entry.KeyPath, browser.NmhKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(entry.KeyPath, browser.PolicyKey, StringComparison.OrdinalIgnoreCase)
                || entry.KeyPath.StartsWith(browser.PolicyKey + "\\", StringComparison.OrdinalIgnoreCase))
            ?.Browser;

    /// <summary>
    /// Throws on null inputs. Returns a new list of 19 fixed Chromium-family entries, followed by
    /// up to 4 Firefox, 3 force-install and 2 enrollment entries, at most 28 in all, in that order.
    /// </summary>
    public static IReadOnlyList<ManagedPolicyEntry> Build(ManagedBrowserPolicyInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var entries = new List<ManagedPolicyEntry>
        {
            new(ChromeNmhKey, null, inputs.ChromiumManifestPath, ManagedPolicyValueKind.String,
                "Register native messaging host (Chrome)"),
            new(EdgeNmhKey, null, inputs.ChromiumManifestPath, ManagedPolicyValueKind.String,
                "Register native messaging host (Edge)"),
            new(BraveNmhKey, null, inputs.ChromiumManifestPath, ManagedPolicyValueKind.String,
                "Register native messaging host (Brave)"),

            new(ChromePolicyKey, "DnsOverHttpsMode", "off", ManagedPolicyValueKind.String,
                "Disable DNS-over-HTTPS (Chrome)"),
            new(EdgePolicyKey, "DnsOverHttpsMode", "off", ManagedPolicyValueKind.String,
                "Disable DNS-over-HTTPS (Edge)"),
            new(BravePolicyKey, "DnsOverHttpsMode", "off", ManagedPolicyValueKind.String,
                "Disable DNS-over-HTTPS (Brave)"),

            new(ChromePolicyKey, "DeveloperToolsAvailability", "2", ManagedPolicyValueKind.Dword,
                "Lock down DevTools (Chrome)"),
            new(EdgePolicyKey, "DeveloperToolsAvailability", "2", ManagedPolicyValueKind.Dword,
                "Lock down DevTools (Edge)"),
            new(BravePolicyKey, "DeveloperToolsAvailability", "2", ManagedPolicyValueKind.Dword,
                "Lock down DevTools (Brave)"),

            new(ChromePolicyKey, "IncognitoModeAvailability", "1", ManagedPolicyValueKind.Dword,
                "Disable Incognito browsing (Chrome)"),
            new(EdgePolicyKey, "InPrivateModeAvailability", "1", ManagedPolicyValueKind.Dword,
                "Disable InPrivate browsing (Edge)"),
            new(BravePolicyKey, "IncognitoModeAvailability", "1", ManagedPolicyValueKind.Dword,
                "Disable Private windows (Brave)"),
            new(BravePolicyKey, "TorDisabled", "1", ManagedPolicyValueKind.Dword,
                "Disable Private windows with Tor (Brave)"),

            new(ChromePolicyKey, "BrowserGuestModeEnabled", "0", ManagedPolicyValueKind.Dword,
                "Disable Guest windows (Chrome)"),
            new(EdgePolicyKey, "BrowserGuestModeEnabled", "0", ManagedPolicyValueKind.Dword,
                "Disable Guest windows (Edge)"),
            new(BravePolicyKey, "BrowserGuestModeEnabled", "0", ManagedPolicyValueKind.Dword,
                "Disable Guest windows (Brave)"),

            new(ChromePolicyKey, "NativeHostsExecutablesLaunchDirectly", "1", ManagedPolicyValueKind.Dword,
                "Launch native messaging hosts directly (Chrome)"),
            new(EdgePolicyKey, "NativeHostsExecutablesLaunchDirectly", "1", ManagedPolicyValueKind.Dword,
                "Launch native messaging hosts directly (Edge)"),
            new(BravePolicyKey, "NativeHostsExecutablesLaunchDirectly", "1", ManagedPolicyValueKind.Dword,
                "Launch native messaging hosts directly (Brave)"),
        };

        // When IncludeFirefox is false, no Firefox entry is emitted, not even its native-host
        // registration, so HasWebGuardEntries then returns false for Firefox.
        if (inputs.IncludeFirefox)
        {
            entries.Add(new ManagedPolicyEntry(FirefoxNmhKey, null, inputs.FirefoxManifestPath,
                ManagedPolicyValueKind.String, "Register native messaging host (Firefox)"));
            entries.Add(new ManagedPolicyEntry(FirefoxDohKey, "Enabled", "0", ManagedPolicyValueKind.Dword,
                "Disable DNS-over-HTTPS (Firefox)"));
            entries.Add(new ManagedPolicyEntry(FirefoxDohKey, "Locked", "1", ManagedPolicyValueKind.Dword,
                "Lock DNS-over-HTTPS setting (Firefox)"));
            entries.Add(new ManagedPolicyEntry(FirefoxPolicyKey, "DisablePrivateBrowsing", "1",
                ManagedPolicyValueKind.Dword, "Disable Private Browsing (Firefox)"));
        }

        // A null, empty or whitespace-only ExtensionUpdateUrl falls back to the default URL. Only
        // the Edge forcelist entry uses this value.
        var updateUrl = string.IsNullOrWhiteSpace(inputs.ExtensionUpdateUrl)
            ? "https://solletor.com/webguard/update.xml"
            : inputs.ExtensionUpdateUrl.Trim();

        if (!string.IsNullOrWhiteSpace(inputs.ChromeExtensionId))
        {
            entries.Add(new ManagedPolicyEntry(
                ChromeForcelistKey, "1",
                inputs.ChromeExtensionId.Trim() + ";https://clients2.google.com/service/update2/crx",
                ManagedPolicyValueKind.String, "Force-install extension (Chrome)"));
        }

        // Both parts are trimmed. An Edge ID "xyz" with a blank update URL becomes "xyz", a
        // semicolon, then the default URL.
        if (!string.IsNullOrWhiteSpace(inputs.EdgeExtensionId))
        {
            entries.Add(new ManagedPolicyEntry(
                EdgeForcelistKey, "1",
                inputs.EdgeExtensionId.Trim() + ";" + updateUrl,
                ManagedPolicyValueKind.String, "Force-install extension (Edge)"));
        }

        if (!string.IsNullOrWhiteSpace(inputs.BraveExtensionId))
        {
            entries.Add(new ManagedPolicyEntry(
                BraveForcelistKey, "1",
                inputs.BraveExtensionId.Trim() + ";https://clients2.google.com/service/update2/crx",
                ManagedPolicyValueKind.String, "Force-install extension (Brave)"));
        }

        // The null-conditional trim turns a missing token into null and a whitespace-only one into
        // an empty string, and both skip enrollment.
        var token = inputs.ChromeCloudEnrollmentToken?.Trim();
        if (!string.IsNullOrWhiteSpace(token))
        {
            // The token and the mandatory flag are added together, so the mandatory value is never
            // planned without a token.
            entries.Add(new ManagedPolicyEntry(ChromePolicyKey, ChromeCloudEnrollmentTokenValueName, token,
                ManagedPolicyValueKind.String, "Enroll Chrome into cloud management (CBCM)"));
            // enrollmentMandatory: if enrollment fails, Chrome fails closed
            // rather than silently weakening the protection.
            entries.Add(new ManagedPolicyEntry(ChromePolicyKey, ChromeCloudEnrollmentMandatoryValueName, "1",
                ManagedPolicyValueKind.Dword, "Require successful CBCM enrollment (fail-closed)"));
        }

        return entries;
    }

    /// <summary>
    /// Row order is the search order for BrowserOf. Firefox is the only row with a null
    /// ForcelistKey.
    /// </summary>
    public static IReadOnlyList<WebGuardBrowserKeys> WebGuardBrowsers { get; } =
    [
        new("edge", 'e', "msedge.exe", EdgePolicyKey, EdgeForcelistKey, EdgeNmhKey),
        new("chrome", 'c', "chrome.exe", ChromePolicyKey, ChromeForcelistKey, ChromeNmhKey),
        new("brave", 'b', "brave.exe", BravePolicyKey, BraveForcelistKey, BraveNmhKey),
        new("firefox", 'f', "firefox.exe", FirefoxPolicyKey, null, FirefoxNmhKey),
    ];
}

/// <summary>
/// One row of WebGuardBrowsers. A null ForcelistKey tells HasWebGuardEntries that the browser needs
/// no force-install entry.
/// </summary>
public sealed record WebGuardBrowserKeys(
    string Browser,
    char Letter,
    string Executable,
    string PolicyKey,
    string? ForcelistKey,
    string NmhKey);
