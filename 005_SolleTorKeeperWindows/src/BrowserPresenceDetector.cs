using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Structured snapshot of which browser families are installed on this machine.
/// SolleTor installs neither browser, so the answers drive both the "browsers we don't install have
/// no protection" disclosure and the deploy-gating "Google Chrome needs to be reinstalled
/// system-wide" disclosure.
/// </summary>
public sealed record BrowserPresence(
    bool EdgePresent,
    string? EdgePath,
    ChromeInstallKind ChromeKind,
    string? ChromePath,
    // Brave detection (presence + system install only, no reinstall mismatch gate).
    ChromeInstallKind BraveKind = ChromeInstallKind.NotInstalled,
    string? BravePath = null)
{
    public bool ChromeInstalled => ChromeKind != ChromeInstallKind.NotInstalled;
    public bool ChromeSystemWide => ChromeKind == ChromeInstallKind.SystemWide;
    public bool BraveInstalled => BraveKind != ChromeInstallKind.NotInstalled;
}

/// <summary>
/// Detects browser presence on Windows. Edge is a wired protection target; Chrome and Brave are
/// detect-only for the "no protection for installed browsers" disclosure.
///
/// Chrome/Brave detection: a system-wide install (ProgramFiles or HKLM App Paths) takes
/// precedence over a per-user install.
/// </summary>
public static class BrowserPresenceDetector
{
    /// <summary>
    /// Pure classification of a Chrome install from where its binary was found. A system-wide
    /// (HKLM, ProgramFiles) install is <see cref="ChromeInstallKind.SystemWide"/> whether or not a
    /// per-user install also exists.
    /// </summary>
    public static ChromeInstallKind ClassifyChrome(bool systemPathPresent, bool perUserPathPresent)
    {
        // A system-wide install wins even when a per-user copy also exists, so the system path is
        // the one reported.
        if (systemPathPresent)
        {
            return ChromeInstallKind.SystemWide;
        }

        return perUserPathPresent ? ChromeInstallKind.PerUserOnly : ChromeInstallKind.NotInstalled;
    }

    /// <summary>
    /// Detects browser presence. Returns all-absent on non-Windows
    /// hosts (e.g. a Linux test runner).
    /// </summary>
    public static BrowserPresence Detect()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Only Edge, Chrome and Chromium fields are filled; Brave falls back to its
            // NotInstalled default with a null path.
            return new BrowserPresence(false, null, ChromeInstallKind.NotInstalled, null);
        }

        var edgePath = ResolveEdgePath();
        // Chrome and Brave share one resolver; only the vendor directory and executable name
        // differ.
        var (chromeKind, chromePath) = ResolveChromium("Google\\Chrome", "chrome.exe");
        // Brave detection (presence + system install only).
        var (braveKind, bravePath) = ResolveChromium("BraveSoftware\\Brave-Browser", "brave.exe");

        return new BrowserPresence(edgePath is not null, edgePath, chromeKind, chromePath, braveKind, bravePath);
    }

    private static string? ResolveEdgePath()
    {
        // Microsoft's documented install roots first.
        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                 })
        {
            // GetFolderPath can return an empty string when the folder is unavailable, and
            // Path.Combine would then yield a relative path.
            if (string.IsNullOrEmpty(root))
            {
                continue;
            }

            var candidate = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Fall back to the registered "App Paths" executable, which survives unusual install roots
        // (subst, relocated ProgramFiles).
        return ReadAppPathDefault(Registry.LocalMachine, "msedge.exe");
    }

    private static (ChromeInstallKind Kind, string? Path) ResolveChromium(string vendorDirectory, string executableName)
    {
        string? systemPath = null;
        // The loop stops at the first root holding the binary, so an install present under both
        // roots reports the ProgramFiles copy.
        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                 })
        {
            if (string.IsNullOrEmpty(root))
            {
                continue;
            }

            var candidate = Path.Combine(root, vendorDirectory, "Application", executableName);
            if (File.Exists(candidate))
            {
                systemPath = candidate;
                break;
            }
        }

        // The HKLM App Paths entry is consulted only when neither ProgramFiles root holds the
        // binary.
        systemPath ??= ReadAppPathDefault(Registry.LocalMachine, executableName);

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string? perUserPath = null;
        if (!string.IsNullOrEmpty(localAppData))
        {
            var candidate = Path.Combine(localAppData, vendorDirectory, "Application", executableName);
            if (File.Exists(candidate))
            {
                perUserPath = candidate;
            }
        }

        // Fall back to the per-user App Paths registration.
        perUserPath ??= ReadAppPathDefault(Registry.CurrentUser, executableName);

        var kind = ClassifyChrome(systemPath is not null, perUserPath is not null);
        // The reported path always belongs to the install that decided the kind; NotInstalled
        // always yields a null path.
        var path = kind switch
        {
            ChromeInstallKind.PerUserOnly => perUserPath,
            ChromeInstallKind.SystemWide => systemPath,
            _ => null
        };
        return (kind, path);
    }

    private static string? ReadAppPathDefault(RegistryKey hive, string executableName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = hive.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{executableName}");
            // A registered value counts only if it names a file that exists, so a stale
            // registration left by an uninstall reads as absent.
            if (key?.GetValue(null) is string value && !string.IsNullOrWhiteSpace(value) && File.Exists(value))
            {
                return value;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Missing/ACL-denied App Paths key is normal — treat as not installed.
        }

        return null;
    }
}
