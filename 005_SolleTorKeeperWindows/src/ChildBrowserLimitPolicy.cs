/*
 * Decides which browser an executable belongs to and whether a child may use it. Each browser has
 * a name rule, install-folder markers and signed version-resource markers. The name and folder
 * check matches a process name, or for a generic launcher its path. The trusted check reads the
 * file's version resource, requires an Authenticode result of zero, and caches the verdict.
 * Configuration accepts only Chrome and Brave as extra allowed browsers. Edge is treated as
 * allowed in every case and comes first in any displayed list.
 */
namespace SolleTor.Keeper.Windows;

using System.Security;

public static class ChildBrowserLimitPolicy
{
    /// <summary>
    /// These names say nothing about which browser is running, so TryMatchKnownBrowser falls back
    /// to the install-path markers only when the process file name is one of these.
    /// </summary>
    private static readonly string[] GenericBrowserLauncherExecutableNames = ["browser.exe", "launcher.exe"];
    /// <summary>
    /// Keys join the full path, byte length and last-write ticks, so a replaced or rewritten file
    /// gets a fresh key and is inspected again. Entries are only ever added, through GetOrAdd, and
    /// a NoMatch verdict is cached as well.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TrustedBrowserIdentityCacheEntry> TrustedIdentityCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// IsBrowserAllowed returns true for this id whatever the configuration says, and
    /// AllowedBrowserDisplayNames always lists its name first.
    /// </summary>
    public const string MicrosoftEdgeBrowserId = "edge";
    public const string GoogleChromeBrowserId = "chrome";
    public const string BraveBrowserId = "brave";

    /// <summary>
    /// Executable names are compared whole and case-insensitively against a file name. Path markers
    /// are substrings that include their backslashes, so "\arc\" needs a folder named exactly Arc.
    /// In the launcher path scan the first rule with a matching marker wins, so rule order decides
    /// overlaps.
    /// </summary>
    private static readonly BrowserRule[] BrowserRules =
    [
        new(
            MicrosoftEdgeBrowserId,
            "Microsoft Edge",
            ["microsoftedge.exe", "msedge.exe", "msedge_proxy.exe"],
            [@"\microsoft\edge\", @"\microsoft\edgecore\"]),
        new(
            GoogleChromeBrowserId,
            "Google Chrome",
            ["chrome.exe", "chrome_proxy.exe"],
            [@"\google\chrome\"]),
        new(
            "arc",
            "Arc",
            ["arc.exe"],
            [@"\arc\"]),
        new(
            "avast",
            "Avast Secure Browser",
            ["avastbrowser.exe"],
            [@"\avast software\browser\"]),
        new(
            "avg",
            "AVG Secure Browser",
            ["avgbrowser.exe"],
            [@"\avg\browser\"]),
        new(
            BraveBrowserId,
            "Brave",
            ["brave.exe", "brave-browser.exe"],
            [@"\bravesoftware\brave-browser\"]),
        new(
            "ccleaner",
            "CCleaner Browser",
            ["ccleanerbrowser.exe"],
            [@"\ccleaner browser\"]),
        new(
            "chromium",
            "Chromium",
            ["chromium.exe"],
            [@"\chromium\"]),
        new(
            "duckduckgo",
            "DuckDuckGo Browser",
            ["duckduckgo.exe", "duckduckgobrowser.exe"],
            [@"\duckduckgo\"]),
        new(
            "firefox",
            "Firefox",
            ["firefox.exe", "firefoxportable.exe"],
            [@"\mozilla firefox\"]),
        new(
            "floorp",
            "Floorp",
            ["floorp.exe"],
            [@"\floorp\"]),
        new(
            "internet-explorer",
            "Internet Explorer",
            ["iexplore.exe"],
            [@"\internet explorer\"]),
        new(
            "librewolf",
            "LibreWolf",
            ["librewolf.exe"],
            [@"\librewolf\"]),
        new(
            "maxthon",
            "Maxthon",
            ["maxthon.exe"],
            [@"\maxthon\"]),
        new(
            "opera",
            "Opera",
            ["opera.exe", "opera_gx.exe"],
            [@"\opera\", @"\opera gx\", @"\opera software\"]),
        new(
            "palemoon",
            "Pale Moon",
            ["palemoon.exe"],
            [@"\pale moon\"]),
        new(
            "safari",
            "Safari",
            ["safari.exe"],
            [@"\safari\"]),
        new(
            "seamonkey",
            "SeaMonkey",
            ["seamonkey.exe"],
            [@"\seamonkey\"]),
        new(
            "tor",
            "Tor Browser",
            ["tor.exe"],
            [@"\tor browser\"]),
        new(
            "vivaldi",
            "Vivaldi",
            ["vivaldi.exe"],
            [@"\vivaldi\"]),
        new(
            "waterfox",
            "Waterfox",
            ["waterfox.exe"],
            [@"\waterfox\"]),
        new(
            "yandex",
            "Yandex Browser",
            ["yandex.exe"],
            [@"\yandex\"]),
        new(
            "zen",
            "Zen Browser",
            ["zen.exe"],
            [@"\zen browser\"])
    ];

    /// <summary>
    /// A rule matches only if a company marker appears in CompanyName and an identity marker
    /// appears in one of four version fields. Edge and Internet Explorer share "Microsoft", and
    /// Firefox and SeaMonkey share "Mozilla", so the identity markers separate them. The first
    /// matching rule in this order wins.
    /// </summary>
    private static readonly TrustedBrowserIdentityRule[] TrustedBrowserIdentityRules =
    [
        new(
            MicrosoftEdgeBrowserId,
            "Microsoft Edge",
            ["Microsoft"],
            ["Microsoft Edge", "microsoftedge.exe", "msedge.exe", "msedge_proxy.exe"]),
        new(
            GoogleChromeBrowserId,
            "Google Chrome",
            ["Google"],
            ["Google Chrome", "chrome.exe", "chrome_proxy.exe"]),
        new(
            "arc",
            "Arc",
            ["The Browser Company"],
            ["Arc"]),
        new(
            "avast",
            "Avast Secure Browser",
            ["Avast"],
            ["Avast Secure Browser", "avastbrowser.exe"]),
        new(
            "avg",
            "AVG Secure Browser",
            ["AVG"],
            ["AVG Secure Browser", "avgbrowser.exe"]),
        new(
            BraveBrowserId,
            "Brave",
            ["Brave"],
            ["Brave Browser", "brave.exe"]),
        new(
            "ccleaner",
            "CCleaner Browser",
            ["Piriform", "CCleaner"],
            ["CCleaner Browser", "ccleanerbrowser.exe"]),
        new(
            "chromium",
            "Chromium",
            ["Chromium"],
            ["Chromium", "chromium.exe"]),
        new(
            "duckduckgo",
            "DuckDuckGo Browser",
            ["DuckDuckGo", "Duck Duck Go"],
            ["DuckDuckGo", "DuckDuckGo Browser", "duckduckgobrowser.exe"]),
        new(
            "firefox",
            "Firefox",
            ["Mozilla"],
            ["Firefox", "Mozilla Firefox", "firefox.exe"]),
        new(
            "floorp",
            "Floorp",
            ["Ablaze", "Floorp"],
            ["Floorp", "floorp.exe"]),
        new(
            "internet-explorer",
            "Internet Explorer",
            ["Microsoft"],
            ["Internet Explorer", "iexplore.exe"]),
        new(
            "librewolf",
            "LibreWolf",
            ["LibreWolf"],
            ["LibreWolf", "librewolf.exe"]),
        new(
            "maxthon",
            "Maxthon",
            ["Maxthon"],
            ["Maxthon", "maxthon.exe"]),
        new(
            "opera",
            "Opera",
            ["Opera"],
            ["Opera", "Opera GX", "opera.exe", "opera_gx.exe"]),
        new(
            "palemoon",
            "Pale Moon",
            ["Moonchild", "Pale Moon"],
            ["Pale Moon", "palemoon.exe"]),
        new(
            "safari",
            "Safari",
            ["Apple"],
            ["Safari", "safari.exe"]),
        new(
            "seamonkey",
            "SeaMonkey",
            ["Mozilla"],
            ["SeaMonkey", "seamonkey.exe"]),
        new(
            "tor",
            "Tor Browser",
            ["Tor Project", "Tor Browser"],
            ["Tor Browser", "tor.exe"]),
        new(
            "vivaldi",
            "Vivaldi",
            ["Vivaldi"],
            ["Vivaldi", "vivaldi.exe"]),
        new(
            "waterfox",
            "Waterfox",
            ["Waterfox"],
            ["Waterfox", "waterfox.exe"]),
        new(
            "yandex",
            "Yandex Browser",
            ["Yandex"],
            ["Yandex", "Yandex Browser", "yandex.exe"]),
        new(
            "zen",
            "Zen Browser",
            ["Zen"],
            ["Zen Browser", "zen.exe"])
    ];

    /// <summary>
    /// The only ids a configuration can add; anything else is dropped by
    /// NormalizeAllowedBrowserIds.
    /// </summary>
    private static readonly string[] ConfigurableAllowedBrowserIds =
    [
        GoogleChromeBrowserId,
        BraveBrowserId
    ];

    /// <summary>
    /// Options come out in BrowserRules order, so Chrome is listed before Brave.
    /// </summary>
    public static IReadOnlyList<ChildBrowserOption> GetConfigurableAllowedBrowsers()
    {
        return BrowserRules
            .Where(rule => ConfigurableAllowedBrowserIds.Contains(rule.Id, StringComparer.OrdinalIgnoreCase))
            .Select(rule => new ChildBrowserOption(rule.Id, rule.DisplayName))
            .ToArray();
    }

    /// <summary>
    /// Nulls become empty and entries are trimmed, filtered to supported ids, de-duplicated
    /// ignoring case (first spelling kept) and sorted. Example: [" Brave", "CHROME", "chrome",
    /// "firefox", null] gives ["Brave", "CHROME"].
    /// </summary>
    public static IReadOnlyList<string> NormalizeAllowedBrowserIds(IEnumerable<string> browserIds)
    {
        var supported = new HashSet<string>(ConfigurableAllowedBrowserIds, StringComparer.OrdinalIgnoreCase);
        return browserIds
            .Select(id => (id ?? string.Empty).Trim())
            .Where(supported.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Edge is accepted before normalizing, so it passes even with an empty allowed list.
    /// </summary>
    public static bool IsBrowserAllowed(string browserId, IEnumerable<string> allowedBrowserIds)
    {
        if (string.Equals(browserId, MicrosoftEdgeBrowserId, StringComparison.OrdinalIgnoreCase))
            return true;

        return NormalizeAllowedBrowserIds(allowedBrowserIds).Contains(browserId, StringComparer.OrdinalIgnoreCase);
    }

    public static string FormatAllowedBrowserNames(IEnumerable<string> allowedBrowserIds)
    {
        return string.Join(", ", AllowedBrowserDisplayNames(allowedBrowserIds));
    }

    /// <summary>
    /// Builds a natural-language choice. No extra browsers gives "Microsoft Edge". Chrome alone
    /// gives "Microsoft Edge or Google Chrome". Both give "Microsoft Edge, Brave or Google Chrome",
    /// because the ids are sorted brave before chrome.
    /// </summary>
    public static string FormatAllowedBrowserChoice(IEnumerable<string> allowedBrowserIds)
    {
        var names = AllowedBrowserDisplayNames(allowedBrowserIds);
        if (names.Count > 2)
            return string.Join(", ", names.Take(names.Count - 1)) + " or " + names[^1];

        return string.Join(" or ", names);
    }

    /// <summary>
    /// Returns null when no rule has this id; the comparison ignores case.
    /// </summary>
    public static string? DisplayNameFor(string browserId)
    {
        return BrowserRules
            .FirstOrDefault(candidate => string.Equals(candidate.Id, browserId, StringComparison.OrdinalIgnoreCase))?
            .DisplayName;
    }

    /// <summary>
    /// Edge is always first, followed by the allowed browsers in sorted id order. Ids without a
    /// rule are skipped rather than shown.
    /// </summary>
    private static List<string> AllowedBrowserDisplayNames(IEnumerable<string> allowedBrowserIds)
    {
        var names = new List<string> { "Microsoft Edge" };
        foreach (var browserId in NormalizeAllowedBrowserIds(allowedBrowserIds))
        {
            var displayName = DisplayNameFor(browserId);
            if (displayName is not null)
                names.Add(displayName);
        }

        return names;
    }

    /// <summary>
    /// An unknown id, or a blank id or path, yields false. Otherwise any one of that browser's
    /// markers appearing anywhere in the path is enough.
    /// </summary>
    public static bool IsKnownBrowserInstallPath(string browserId, string executablePath)
    {
        if (string.IsNullOrWhiteSpace(browserId) || string.IsNullOrWhiteSpace(executablePath))
            return false;

        var rule = BrowserRules.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, browserId, StringComparison.OrdinalIgnoreCase));
        return rule is not null && rule.PathMarkers.Any(marker =>
            executablePath.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The file must exist before it is inspected. If it disappears or becomes unreadable between
    /// the existence check and reading its length, the resulting IOException or access error makes
    /// this return false instead of throwing.
    /// </summary>
    public static bool TryMatchTrustedBrowserIdentity(string executablePath, out ChildBrowserMatch browser)
    {
        browser = ChildBrowserMatch.None;
        if (string.IsNullOrWhiteSpace(executablePath))
            return false;

        try
        {
            if (!File.Exists(executablePath))
                return false;

            var fileInfo = new FileInfo(executablePath);
            // Example key: "C:\Apps\x.exe|1048576|638000000000000000". Any change to size or write
            // time misses the cache.
            var cacheKey = string.Join(
                "|",
                fileInfo.FullName,
                fileInfo.Length.ToString(),
                fileInfo.LastWriteTimeUtc.Ticks.ToString());
            // ConcurrentDictionary may run this factory more than once for one key under
            // concurrent calls, and only one result is kept. Inspection catches its own failures,
            // so the factory does not throw.
            var cached = TrustedIdentityCache.GetOrAdd(cacheKey, _ => InspectTrustedBrowserIdentity(fileInfo.FullName));
            browser = cached.Browser;
            return cached.IsBrowser;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the file-name part of processName is compared, and it must equal a listed name in full.
    /// For example, "chrome" without ".exe" matches nothing here.
    /// </summary>
    public static bool TryMatchKnownBrowser(string processName, string executablePath, out ChildBrowserMatch browser)
    {
        var fileName = Path.GetFileName(processName ?? string.Empty);
        foreach (var rule in BrowserRules)
        {
            if (rule.ExecutableNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
            {
                browser = new ChildBrowserMatch(rule.Id, rule.DisplayName);
                return true;
            }
        }

        // The path is consulted only for generic launcher names; any other unmatched name fails at
        // once.
        if (string.IsNullOrWhiteSpace(executablePath) ||
            !GenericBrowserLauncherExecutableNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
        {
            browser = ChildBrowserMatch.None;
            return false;
        }

        // Example: processName "launcher.exe" with path "C:\Apps\Opera GX\launcher.exe" matches no
        // earlier rule's markers and then contains "\opera gx\", giving the "opera" match.
        foreach (var rule in BrowserRules)
        {
            if (rule.PathMarkers.Any(marker =>
                    executablePath.Contains(marker, StringComparison.OrdinalIgnoreCase)))
            {
                browser = new ChildBrowserMatch(rule.Id, rule.DisplayName);
                return true;
            }
        }

        browser = ChildBrowserMatch.None;
        return false;
    }

    /// <summary>
    /// The version resource is read first, and then the signature is checked. A failure at either
    /// step, or a non-zero verifier result, produces NoMatch. The caller caches that NoMatch until
    /// the file's size or write time changes.
    /// </summary>
    private static TrustedBrowserIdentityCacheEntry InspectTrustedBrowserIdentity(string executablePath)
    {
        System.Diagnostics.FileVersionInfo versionInfo;
        try
        {
            versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(executablePath);
        }
        catch
        {
            return TrustedBrowserIdentityCacheEntry.NoMatch;
        }

        try
        {
            if (AuthenticodeTrustVerifier.Verify(executablePath) != 0)
                return TrustedBrowserIdentityCacheEntry.NoMatch;
        }
        catch
        {
            return TrustedBrowserIdentityCacheEntry.NoMatch;
        }

        foreach (var rule in TrustedBrowserIdentityRules)
        {
            if (rule.Matches(versionInfo))
                return new TrustedBrowserIdentityCacheEntry(true, new ChildBrowserMatch(rule.Id, rule.DisplayName));
        }

        return TrustedBrowserIdentityCacheEntry.NoMatch;
    }

    /// <summary>
    /// Describes a browser by the executable names it runs under and the install-folder substrings
    /// that identify it.
    /// </summary>
    private sealed record BrowserRule(
        string Id,
        string DisplayName,
        IReadOnlyList<string> ExecutableNames,
        IReadOnlyList<string> PathMarkers);

    /// <summary>
    /// Describes the version-resource text expected from a signed build of a browser.
    /// </summary>
    private sealed record TrustedBrowserIdentityRule(
        string Id,
        string DisplayName,
        IReadOnlyList<string> CompanyMarkers,
        IReadOnlyList<string> IdentityMarkers)
    {
        /// <summary>
        /// The company check comes first, so a file whose product name says "Firefox" still fails
        /// unless CompanyName contains "Mozilla".
        /// </summary>
        public bool Matches(System.Diagnostics.FileVersionInfo versionInfo)
        {
            if (!AnyContains(versionInfo.CompanyName, CompanyMarkers))
                return false;

            return IdentityMarkers.Any(marker =>
                Contains(versionInfo.OriginalFilename, marker) ||
                Contains(versionInfo.ProductName, marker) ||
                Contains(versionInfo.FileDescription, marker) ||
                Contains(versionInfo.InternalName, marker));
        }

        private static bool AnyContains(string value, IEnumerable<string> markers)
        {
            return markers.Any(marker => Contains(value, marker));
        }

        /// <summary>
        /// Blank values or markers never match. This stops empty version fields from matching, and
        /// stops an empty marker from matching every file.
        /// </summary>
        private static bool Contains(string value, string marker)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   !string.IsNullOrWhiteSpace(marker) &&
                   value.Contains(marker, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// NoMatch is one shared instance used for every negative verdict, carrying
    /// ChildBrowserMatch.None.
    /// </summary>
    private sealed record TrustedBrowserIdentityCacheEntry(bool IsBrowser, ChildBrowserMatch Browser)
    {
        public static TrustedBrowserIdentityCacheEntry NoMatch { get; } = new(false, ChildBrowserMatch.None);
    }
}
