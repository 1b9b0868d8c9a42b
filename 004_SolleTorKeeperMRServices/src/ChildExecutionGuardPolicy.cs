using System.IO;
using System.Text.RegularExpressions;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Decides whether a child process may run. Evaluate checks its rules in a fixed order and the
/// first match wins, so moving one step changes what the steps after it can override.
/// </summary>
public sealed class ChildExecutionGuardPolicy
{
    private static readonly string[] DefaultHighRiskExecutableNames =
    [
        "cmd.exe",
        "powershell.exe",
        "powershell_ise.exe",
        "pwsh.exe",
        "pwsh-preview.exe",
        "wt.exe",
        "windowsterminal.exe",
        "terminal.exe",
        "openconsole.exe",
        "wscript.exe",
        "cscript.exe",
        "mshta.exe",
        "reg.exe",
        "regedit.exe",
        "net.exe",
        "net1.exe",
        "sc.exe",
        "schtasks.exe",
        "taskmgr.exe",
        "taskkill.exe",
        "wmic.exe",
        "msiexec.exe",
        "bash.exe",
        "wsl.exe",
        "wslhost.exe"
    ];

    // OneDrive per-user sync client: installs per-user under
    // %LOCALAPPDATA%\Microsoft\OneDrive. Its image is in the user profile, which would
    // otherwise fall under the built-in blocked user-writable location list and be refused.
    // Recognise ONLY this known-good client. The path is compared segment by segment,
    // so a lookalike sibling such as "Microsoft\OneDriveEvil" can't match.
    private static readonly string[] OneDriveProfileSubpathSegments = ["AppData", "Local", "Microsoft", "OneDrive"];
    /// <summary>
    /// These names are matched against the file name only; the path is checked separately by
    /// IsWellKnownPerUserApp.
    /// </summary>
    private static readonly HashSet<string> OneDriveImageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "onedrive.exe",
        "onedrivelauncher.exe",
        "onedrivestandaloneupdater.exe",
        "filecoauth.exe",
        "filesynchelper.exe",
        "microsoft.sharepoint.exe",
        "onedrivesetup.exe",
        "onedrive.sync.service.exe",
        "filesyncconfig.exe"
    };

    // Windows Defender platform folders are installed under Platform\<engine version>\.
    // DefenderSessionHelper.exe is a helper launched from inside that root. Keep the allowance
    // exact and anchored to the CommonApplicationData Platform root.
    private static readonly HashSet<string> DefenderPlatformImageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "DefenderSessionHelper.exe"
    };
    /// <summary>
    /// Matches a dotted numeric version with an optional "-n" suffix, e.g. "4.18.24090.11-0"; a
    /// single bare number such as "4" does not match.
    /// </summary>
    private static readonly Regex DefenderPlatformVersionSegment =
        new(@"^[0-9]+(?:\.[0-9]+)+(?:-[0-9]+)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Computed once at type load, so later edits to the install layout are not seen by a running
    /// process.
    /// </summary>
    private static readonly string OwnInstallDirectory = NormalizeDirectory(AppContext.BaseDirectory);
    /// <summary>
    /// Resolves to the parent folder when this binary sits one level below a folder named
    /// "SolleTor"; otherwise it is the binary's own directory.
    /// </summary>
    private static readonly string OwnInstallRoot = GetInstallRoot(OwnInstallDirectory);

    private readonly MonitoringOptions _options;
    private readonly HashSet<string> _highRiskExecutableNames;
    // True only when the image at the given path is a genuine Microsoft-signed image
    // (see <see cref="MicrosoftSignedImage"/>). Injectable so unit tests force the branch deterministically.
    private readonly Func<string, bool> _isMicrosoftSignedImage;

    public ChildExecutionGuardPolicy(
        MonitoringOptions options,
        Func<string, bool>? isMicrosoftSignedImage = null)
    {
        _options = options;
        // Signature checks are made only for OneDrive-shaped paths, so the default verifier runs
        // only on that branch.
        _isMicrosoftSignedImage = isMicrosoftSignedImage
            ?? (static path => MicrosoftSignedImage.IsGenuine(path, ServiceAuthenticodeTrustVerifier.Verify));
        // A configured list replaces the built-in list rather than adding to it, while an empty
        // configured list falls back to the built-ins. Blank names are dropped after
        // normalization.
        _highRiskExecutableNames = new HashSet<string>(
            (_options.ChildExecutionHighRiskExecutableNames is { Length: > 0 }
                    ? _options.ChildExecutionHighRiskExecutableNames
                    : DefaultHighRiskExecutableNames)
                .Select(AppPolicy.NormalizeAppName)
                .Where(static value => !string.IsNullOrWhiteSpace(value)),
            StringComparer.OrdinalIgnoreCase);
    }

    public ChildExecutionGuardDecision Evaluate(
        string? appName,
        string? executablePath,
        bool isWatchedApp,
        IEnumerable<string>? policyAllowedPathPrefixes)
    {
        // Name and path are normalized separately, so the high-risk test below compares by name
        // only and whatever folder the image is in.
        var normalizedAppName = AppPolicy.NormalizeAppName(appName);
        var normalizedPath = AppPolicy.NormalizeExecutablePath(executablePath);

        // The keeper's own companion executables, living in this binary's install directory,
        // are always allowed. Matched on the image path.
        if (IsOwnCompanionExecutable(appName, executablePath, normalizedPath))
        {
            // This check runs before the high-risk check, so a companion image is allowed even
            // while the high-risk block is on.
            return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_own_companion");
        }

        // Placed before the watched-app allowance so a watched app still cannot launch a shell or
        // any other listed tool.
        if (_options.BlockHighRiskChildExecutables && _highRiskExecutableNames.Contains(normalizedAppName))
        {
            return ChildExecutionGuardDecision.Block(
                normalizedPath,
                "blocked_high_risk_executable",
                $"Blocked high-risk executable '{normalizedAppName}'.");
        }

        // An explicitly watched app is trusted for Core blocking policy: once it has been
        // resolved into the tracked tree, its runtime child processes must remain visible so
        // Core can block the frontmost descendant window.
        if (isWatchedApp)
        {
            return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_watched_app_policy_core");
        }

        // Every path-based rule below needs a resolved path, so a missing path is decided here
        // from configuration alone.
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return _options.BlockChildExecutablesWithMissingPath
                ? ChildExecutionGuardDecision.Block(
                    normalizedPath,
                    "blocked_missing_executable_path",
                    "Blocked child executable because the image path could not be resolved.")
                : ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_missing_executable_path");
        }

        // The configured blocklist is checked before both allowlists, so a path listed in both is
        // blocked.
        if (PathMatchesAny(normalizedPath, _options.ChildExecutionBlockedPathPrefixes ?? Array.Empty<string>()))
        {
            return ChildExecutionGuardDecision.Block(
                normalizedPath,
                "blocked_child_execution_blocklist",
                "Blocked child executable from a configured blocked path.");
        }

        // Allowlists sit above the built-in user-writable block, so an administrator can permit a
        // specific profile folder.
        if (PathMatchesAny(normalizedPath, policyAllowedPathPrefixes) ||
            PathMatchesAny(normalizedPath, _options.ChildExecutionAllowedPathPrefixes ?? Array.Empty<string>()))
        {
            return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_child_execution_allowlist");
        }

        // The OneDrive image set joins CONTENT evidence (well-known name) with location evidence
        // (per-user profile path) and additionally requires a genuine Microsoft signature. Name alone
        // and location alone must not be enough: a lookalike "OneDrive.exe" staged under Downloads or
        // %APPDATA% is exactly the drop the per-user block list exists to refuse.
        if (IsWellKnownPerUserApp(normalizedPath) && _isMicrosoftSignedImage(normalizedPath))
        {
            return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_wellknown_per_user_app");
        }

        // The Defender helper needs no signature check because it is matched by exact name under
        // the machine-wide Platform root.
        if (IsWellKnownSystemComponent(normalizedPath))
        {
            return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_wellknown_system_component");
        }

        // This runs before the trusted-root test, so %WINDIR%\Temp is blocked even though it lies
        // under the Windows root.
        if (IsBuiltInUserWritableLocation(normalizedPath))
        {
            return ChildExecutionGuardDecision.Block(
                normalizedPath,
                "blocked_user_writable_path",
                "Blocked child executable from a user-writable Windows location.");
        }

        if (PathMatchesAny(normalizedPath, GetTrustedInstallRoots()))
        {
            return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_trusted_install_root");
        }

        // With this option off, any path that reaches this point is allowed.
        if (_options.BlockUnknownChildExecutablesOutsideTrustedRoots)
        {
            return ChildExecutionGuardDecision.Block(
                normalizedPath,
                "blocked_outside_trusted_roots",
                "Blocked child executable outside trusted Windows install roots.");
        }

        return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_unknown_executable_guard_disabled");
    }

    /// <summary>
    /// Blank entries are removed and entries are trimmed; duplicates that differ only by case
    /// collapse into one.
    /// </summary>
    public IReadOnlySet<string> GetConfiguredGuardUserSids()
    {
        return (_options.ChildExecutionGuardUserSids ?? Array.Empty<string>())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    // A per-user OneDrive sync client is recognised by CONTENT evidence (known OneDrive image
    // name) AND location evidence (located under a user profile's
    // AppData\Local\Microsoft\OneDrive subtree). A staged copy under %LOCALAPPDATA% outside the
    // Microsoft\OneDrive subtree, or a drop under Downloads/%APPDATA%, stays blockable. Callers
    // additionally require a genuine Microsoft signature, so a correctly-rooted lookalike still
    // fails on signature.
    internal static bool IsWellKnownPerUserApp(string normalizedPath)
    {
        // Only the file name is tested here, so a folder merely named like an image does not
        // qualify.
        if (string.IsNullOrWhiteSpace(normalizedPath) || !OneDriveImageNames.Contains(Path.GetFileName(normalizedPath)))
        {
            return false;
        }

        var segments = normalizedPath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        // Needs drive, "Users", the profile name, the four subpath segments and at least the file
        // name: 3 + 4 + 1 = 8 segments.
        if (segments.Length < 3 + OneDriveProfileSubpathSegments.Length + 1 ||
            !segments[1].Equals("Users", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        for (var index = 0; index < OneDriveProfileSubpathSegments.Length; index++)
        {
            // Segment 3 is the first one after the profile name, e.g.
            // C:\Users\ann\AppData\Local\Microsoft\OneDrive\OneDrive.exe.
            if (!segments[3 + index].Equals(OneDriveProfileSubpathSegments[index], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    internal static bool IsWellKnownSystemComponent(string normalizedPath)
    {
        if (!DefenderPlatformImageNames.Contains(Path.GetFileName(normalizedPath)))
        {
            return false;
        }

        var common = AppPolicy.NormalizeExecutablePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        var platform = Path.Combine(common, "Microsoft", "Windows Defender", "Platform");
        var versionDirectory = Path.GetDirectoryName(normalizedPath) ?? string.Empty;
        // Only one folder level is allowed between Platform and the image, so nested subfolders do
        // not match.
        return string.Equals(Path.GetDirectoryName(versionDirectory), platform, StringComparison.OrdinalIgnoreCase) &&
               DefenderPlatformVersionSegment.IsMatch(Path.GetFileName(versionDirectory));
    }

    private static bool IsBuiltInUserWritableLocation(string normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return false;
        }

        // Windows\Temp is the only location outside the profiles that this method recognizes.
        var windows = AppPolicy.NormalizeExecutablePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (!string.IsNullOrWhiteSpace(windows) && PathStartsWith(normalizedPath, Path.Combine(windows, "Temp")))
        {
            return true;
        }

        var segments = normalizedPath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        // Segment 0 is the drive, so only profiles under "<drive>:\Users" are treated as
        // user-writable.
        if (segments.Length < 3 || !segments[1].Equals("Users", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Matches only the profile's own Downloads or Desktop, e.g. C:\Users\ann\Downloads\x.exe,
        // not a deeper folder of the same name.
        if (segments.Length >= 4 &&
            (segments[3].Equals("Downloads", StringComparison.OrdinalIgnoreCase) ||
             segments[3].Equals("Desktop", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return segments.Length >= 5 &&
               segments[3].Equals("AppData", StringComparison.OrdinalIgnoreCase) &&
               (segments[4].Equals("Local", StringComparison.OrdinalIgnoreCase) ||
                segments[4].Equals("LocalLow", StringComparison.OrdinalIgnoreCase) ||
                segments[4].Equals("Roaming", StringComparison.OrdinalIgnoreCase));
    }

    private static string GetInstallRoot(string ownDir)
    {
        if (string.IsNullOrWhiteSpace(ownDir))
        {
            return string.Empty;
        }

        // The folder-name comparison ignores case.
        if (string.Equals(Path.GetFileName(ownDir), "SolleTor", StringComparison.OrdinalIgnoreCase))
        {
            return ownDir;
        }

        var parent = Path.GetDirectoryName(ownDir);
        return !string.IsNullOrWhiteSpace(parent) && string.Equals(Path.GetFileName(parent), "SolleTor", StringComparison.OrdinalIgnoreCase)
            ? NormalizeDirectory(parent)
            : ownDir;
    }

    // Recognise THIS keeper's own companion executables: the image must live in the keeper's own
    // directory (or under its "...\SolleTor" install root) AND carry the "SolleTor.Keeper." name
    // prefix. The binary NAME alone is not enough because a malicious "SolleTor.Keeper.Evil.exe"
    // dropped elsewhere must NOT be trusted; the trusted PATH alone is not enough because the
    // keeper directory may hold arbitrary files.
    public static bool IsOwnCompanionExecutable(string? appName, string? executablePath, string normalizedPath)
    {
        // The name comes from the image path when there is one and from appName otherwise, but the
        // directory test below always uses executablePath.
        var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(executablePath) ? appName ?? string.Empty : executablePath);
        if (string.IsNullOrWhiteSpace(fileName) ||
            !fileName.StartsWith("SolleTor.Keeper.", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(normalizedPath) ||
            string.IsNullOrWhiteSpace(OwnInstallDirectory))
        {
            return false;
        }

        var imageDirectory = NormalizeDirectory(Path.GetDirectoryName(executablePath));
        if (string.IsNullOrWhiteSpace(imageDirectory))
        {
            return false;
        }

        // Directories are compared after full-path normalization; the prefix test needs a
        // separator boundary, so "SolleTorX" does not match "SolleTor".
        return string.Equals(imageDirectory, OwnInstallDirectory, StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(OwnInstallRoot) &&
                PathStartsWith(imageDirectory, OwnInstallRoot));
    }

    private static string NormalizeDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            // Trailing separators are removed so that "C:\a\" and "C:\a" compare equal.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
    }

    private static bool PathMatchesAny(string normalizedPath, IEnumerable<string>? prefixes)
    {
        return (prefixes ?? Array.Empty<string>())
            .Select(AppPolicy.NormalizeExecutablePath)
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Any(prefix => PathStartsWith(normalizedPath, prefix));
    }

    /// <summary>
    /// Read on every call, so environment changes made while running are picked up. Empty or
    /// duplicate roots are dropped.
    /// </summary>
    private static IReadOnlyList<string> GetTrustedInstallRoots()
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetEnvironmentVariable("ProgramW6432") ?? string.Empty,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        };

        return roots
            .Select(AppPolicy.NormalizeExecutablePath)
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Succeeds on an exact match or when a separator follows the prefix, e.g. "C:\Program Files\x"
    /// matches "C:\Program Files" but "C:\Program FilesX\y" does not.
    /// </summary>
    private static bool PathStartsWith(string normalizedPath, string normalizedPrefix)
    {
        var prefix = AppPolicy.NormalizeExecutablePath(normalizedPrefix);
        if (string.IsNullOrWhiteSpace(normalizedPath) || string.IsNullOrWhiteSpace(prefix))
        {
            return false;
        }

        if (normalizedPath.Equals(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return normalizedPath.Length > prefix.Length &&
               (normalizedPath[prefix.Length] == Path.DirectorySeparatorChar ||
                normalizedPath[prefix.Length] == Path.AltDirectorySeparatorChar);
    }
}

/// <summary>
/// Message is empty for Allow; ReasonCode is the stable machine-readable outcome.
/// </summary>
public readonly record struct ChildExecutionGuardDecision(
    bool IsBlocked,
    string NormalizedPath,
    string ReasonCode,
    string Message)
{
    public static ChildExecutionGuardDecision Allow(string normalizedPath, string reasonCode) =>
        new(false, normalizedPath, reasonCode, string.Empty);

    public static ChildExecutionGuardDecision Block(string normalizedPath, string reasonCode, string message) =>
        new(true, normalizedPath, reasonCode, message);
}
