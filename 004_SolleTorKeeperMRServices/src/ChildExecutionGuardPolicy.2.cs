using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Evaluates whether an arbitrary process spawned by a watched privileged application should be allowed to run.
/// </summary>
public sealed class ChildExecutionGuardPolicy
{
    /// <summary>
    /// Names matched against the normalized app name; used only when no high-risk names are
    /// configured. The check runs only when BlockHighRiskChildExecutables is set.
    /// </summary>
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

    // OneDrive images that need their own allow rule. Every file below is
    // under a fixed install subpath in the user's
    // AppData\Local\Microsoft\OneDrive folder, where only per-user rights
    // apply (and that path is separately rejected when user-writable).
    private static readonly string[] OneDriveProfileSubpathSegments =
    [
        "AppData",
        "Local",
        "Microsoft",
        "OneDrive"
    ];

    /// <summary>
    /// Matched on the file name alone; IsWellKnownPerUserApp adds the profile subpath check and
    /// Evaluate adds the signature check.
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
        "onedrive.sync.service.exe"
    };

    // Windows Defender helper that runs from a machine-protected
    // Platform\<version> directory rather than the root Defender
    // component folders.
    private static readonly HashSet<string> DefenderPlatformImageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "DefenderSessionHelper.exe"
    };

    /// <summary>
    /// Accepts a dotted numeric folder name with an optional dash suffix, e.g. "4.18.24090.11-0" or
    /// "1.2"; a bare "4" or any letters fail.
    /// </summary>
    private static readonly Regex DefenderPlatformVersionSegment = new(
        @"^[0-9]+(?:\.[0-9]+)+(?:-[0-9]+)?$",
        RegexOptions.CultureInvariant);

    // This agent process's own base directory per AppContext.BaseDirectory, used to
    // recognize the rest of this same SolleTor deployment (the companion program is a
    // normal child process of this agent, launched from within this install) before
    // the high-risk name check below, which would otherwise block it.
    // The install root used to recognize every sibling companion published next to
    // the running binary, regardless of which subdirectory it lives in.
    private static readonly string OwnInstallDirectory = NormalizeDirectory(AppContext.BaseDirectory);

    /// <summary>
    /// Either the SolleTor directory itself or its SolleTor parent; otherwise the same as
    /// OwnInstallDirectory, or empty when the base directory could not be normalized.
    /// </summary>
    private static readonly string OwnInstallRoot = GetInstallRoot(OwnInstallDirectory);

    private readonly MonitoringOptions _options;
    private readonly HashSet<string> _highRiskExecutableNames;
    /// <summary>
    /// Injectable so the signature check can be replaced; it is called only for paths that already
    /// pass IsWellKnownPerUserApp.
    /// </summary>
    private readonly Func<string, bool> _isMicrosoftSignedImage;

    public ChildExecutionGuardPolicy(
        MonitoringOptions options,
        Func<string, bool>? isMicrosoftSignedImage = null)
    {
        _options = options;
        _isMicrosoftSignedImage = isMicrosoftSignedImage
            ?? (path => MicrosoftSignedImage.IsGenuine(
                path, ServiceAuthenticodeTrustVerifier.Verify));
        // A configured list fully replaces the defaults rather than extending them; null or empty
        // falls back to the defaults.
        var configured = options.ChildExecutionHighRiskExecutableNames is { Length: > 0 }
            ? options.ChildExecutionHighRiskExecutableNames
            : DefaultHighRiskExecutableNames;

        _highRiskExecutableNames = new HashSet<string>(
            configured
                .Select(AppPolicy.NormalizeAppName)
                .Where(value => !string.IsNullOrWhiteSpace(value)),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rules run in a fixed order and the first match decides, so moving a check changes which rule
    /// wins. For example, a high-risk name is blocked even when a watched app is named, and the
    /// configured blocklist beats the allowlist.
    /// </summary>
    public ChildExecutionGuardDecision Evaluate(
        string appName,
        string? executablePath,
        bool isWatchedApp,
        IEnumerable<string> policyAllowedPathPrefixes)
    {
        var normalizedAppName = AppPolicy.NormalizeAppName(appName);
        var normalizedPath = AppPolicy.NormalizeExecutablePath(executablePath);

        // Recognized ahead of the high-risk and path checks below so this
        // deployment's own companion program is never blocked.
        if (IsOwnCompanionExecutable(appName, executablePath, normalizedPath))
        {
            return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_own_companion");
        }

        // Matching is by name only, so a renamed copy of a shell passes this check and is judged
        // by its path below.
        if (_options.BlockHighRiskChildExecutables && _highRiskExecutableNames.Contains(normalizedAppName))
        {
            return ChildExecutionGuardDecision.Block(
                normalizedPath,
                "blocked_high_risk_executable",
                $"Blocked high-risk executable '{normalizedAppName}'.");
        }

        // Watched apps skip every path rule below but not the high-risk name check above.
        if (isWatchedApp)
        {
            return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_watched_app_policy_core");
        }

        // Every path rule below needs a resolved path, so a missing one is decided here by option
        // alone.
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return _options.BlockChildExecutablesWithMissingPath
                ? ChildExecutionGuardDecision.Block(
                    normalizedPath,
                    "blocked_missing_executable_path",
                    "Blocked child executable because the image path could not be resolved.")
                : ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_missing_executable_path");
        }

        // Checked before any allow rule, so a configured block wins over the allowlist and every
        // built-in allow.
        var blockedPathPrefixes = _options.ChildExecutionBlockedPathPrefixes ?? Array.Empty<string>();
        if (PathMatchesAny(normalizedPath, blockedPathPrefixes))
        {
            return ChildExecutionGuardDecision.Block(
                normalizedPath,
                "blocked_child_execution_blocklist",
                "Blocked child executable from a configured blocked path.");
        }

        var allowedPathPrefixes = _options.ChildExecutionAllowedPathPrefixes ?? Array.Empty<string>();
        // Policy-supplied prefixes and configured prefixes count equally here.
        if (PathMatchesAny(normalizedPath, policyAllowedPathPrefixes)
            || PathMatchesAny(normalizedPath, allowedPathPrefixes))
        {
            return ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_child_execution_allowlist");
        }

        // Only once the generic allowlist has had its say: this deliberately
        // narrow rule, not a blanket carve-out, so an explicitly-configured
        // allow rule still wins and nothing outside a fixed profile subpath
        // matches. The image must additionally be genuinely Microsoft-shipped,
        // otherwise it falls through to the checks below.
        if (IsWellKnownPerUserApp(normalizedPath) && _isMicrosoftSignedImage(normalizedPath))
        {
            return ChildExecutionGuardDecision.Allow(
                normalizedPath, "allowed_wellknown_per_user_app");
        }

        // Runs before the user-writable check, but the Defender platform folder is not under Users
        // or Windows\Temp, so the order matters only against the broad rules further down.
        if (IsWellKnownSystemComponent(normalizedPath))
        {
            return ChildExecutionGuardDecision.Allow(
                normalizedPath,
                "allowed_wellknown_system_component");
        }

        // Must come before the trusted-root check, because Windows\Temp sits under the Windows
        // root and would otherwise be allowed.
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

        // An empty trusted-root list also ends here.
        return _options.BlockUnknownChildExecutablesOutsideTrustedRoots
            ? ChildExecutionGuardDecision.Block(
                normalizedPath,
                "blocked_outside_trusted_roots",
                "Blocked child executable outside trusted Windows install roots.")
            : ChildExecutionGuardDecision.Allow(normalizedPath, "allowed_unknown_executable_guard_disabled");
    }

    /// <summary>
    /// Well-known per-user installs outside the trusted install roots (for
    /// example OneDrive). Which executable name and install subpath are
    /// matched is not, by itself, a trust decision, Evaluate separately
    /// requires the image to be genuinely Microsoft-signed because these
    /// paths sit in a user-writable profile.
    /// </summary>
    internal static bool IsWellKnownPerUserApp(string normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath)
            || !OneDriveImageNames.Contains(Path.GetFileName(normalizedPath)))
        {
            return false;
        }

        // Assumes a drive-rooted path, e.g.
        // C:\Users\ann\AppData\Local\Microsoft\OneDrive\onedrive.exe splits into 9 segments:
        // segment 1 is "Users" and segments 3 to 6 are the fixed subpath.
        var segments = normalizedPath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        // drive root + Users + profile name + subpath segments + image name
        if (segments.Length < 3 + OneDriveProfileSubpathSegments.Length + 1
            || !segments[1].Equals("Users", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        for (var i = 0; i < OneDriveProfileSubpathSegments.Length; i++)
        {
            // Segments below OneDrive, such as a version folder, are not checked; any depth under
            // the subpath is accepted.
            if (!segments[3 + i].Equals(
                    OneDriveProfileSubpathSegments[i],
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True only for a listed image whose parent folder is a version-named folder sitting directly
    /// under ProgramData\Microsoft\Windows Defender\Platform, one level deep.
    /// </summary>
    internal static bool IsWellKnownSystemComponent(string normalizedPath)
    {
        if (!DefenderPlatformImageNames.Contains(Path.GetFileName(normalizedPath)))
        {
            return false;
        }

        var commonAppData = AppPolicy.NormalizeExecutablePath(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        var defenderPlatformRoot = Path.Combine(
            commonAppData,
            "Microsoft",
            "Windows Defender",
            "Platform");
        // The parent's name must look like a version, so files placed straight into Platform or
        // nested deeper do not match.
        var immediateParent = Path.GetDirectoryName(normalizedPath) ?? string.Empty;
        return string.Equals(
                Path.GetDirectoryName(immediateParent),
                defenderPlatformRoot,
                StringComparison.OrdinalIgnoreCase)
            && DefenderPlatformVersionSegment.IsMatch(Path.GetFileName(immediateParent));
    }

    /// <summary>
    /// Covers Windows\Temp and, for any profile under Users, Downloads, Desktop and the AppData
    /// Local, LocalLow and Roaming trees. Other profile folders such as Documents are not covered
    /// here.
    /// </summary>
    private static bool IsBuiltInUserWritableLocation(string normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return false;
        }

        var winDir = AppPolicy.NormalizeExecutablePath(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        if (!string.IsNullOrWhiteSpace(winDir)
            && PathStartsWith(normalizedPath, Path.Combine(winDir, "Temp")))
        {
            // C:\Windows\Temp is writable by any authenticated user even though the bare
            // directory prefix is intuitively "trusted".
            return true;
        }

        var segments = normalizedPath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        // Expect at least: DRIVE (Users) <profile name> ...
        if (segments.Length < 3)
        {
            return false;
        }

        if (!segments[1].Equals("Users", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Segment 3 is the first folder inside the profile, for example "Downloads" in
        // C:\Users\ann\Downloads\x.exe.
        if (segments.Length >= 4)
        {
            var firstProfileFolder = segments[3];
            if (firstProfileFolder.Equals("Downloads", StringComparison.OrdinalIgnoreCase)
                || firstProfileFolder.Equals("Desktop", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return segments.Length >= 5
               && segments[3].Equals("AppData", StringComparison.OrdinalIgnoreCase)
               && (segments[4].Equals("Local", StringComparison.OrdinalIgnoreCase)
                   || segments[4].Equals("LocalLow", StringComparison.OrdinalIgnoreCase)
                   || segments[4].Equals("Roaming", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Approximates the SolleTor installation root given this agent process's base directory
    /// per AppContext.BaseDirectory: the directory itself when this process is already
    /// running directly from a directory named SolleTor, otherwise its parent directory when
    /// that parent is named SolleTor (i.e. this process is running from one of this
    /// installation's subdirectories).
    /// </summary>
    private static string GetInstallRoot(string ownDir)
    {
        if (string.IsNullOrWhiteSpace(ownDir))
        {
            return string.Empty;
        }

        if (string.Equals(Path.GetFileName(ownDir), "SolleTor", StringComparison.OrdinalIgnoreCase))
        {
            return ownDir;
        }

        var parent = Path.GetDirectoryName(ownDir);
        return !string.IsNullOrWhiteSpace(parent)
               && string.Equals(Path.GetFileName(parent), "SolleTor", StringComparison.OrdinalIgnoreCase)
            ? NormalizeDirectory(parent)
            : ownDir;
    }

    /// <summary>
    /// True when the executable belongs to this SolleTor deployment's own install tree
    /// (this process's own base directory or anywhere beneath the install root) and its own
    /// filename starts with the shipped companion naming pattern.
    /// </summary>
    public static bool IsOwnCompanionExecutable(string? appName, string? executablePath, string normalizedPath)
    {
        // Falls back to the app name only to get a file name; the directory test below still uses
        // executablePath, so without a path the result is always false.
        var effectiveName = string.IsNullOrWhiteSpace(executablePath) ? appName ?? string.Empty : executablePath;
        var filename = Path.GetFileName(effectiveName);
        // A file name prefix is not enough on its own; the location test below must also pass.
        if (string.IsNullOrWhiteSpace(filename)
            || !filename.StartsWith("SolleTor.Keeper.", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(normalizedPath)
            || string.IsNullOrWhiteSpace(OwnInstallDirectory))
        {
            return false;
        }

        var executableDirectory = NormalizeDirectory(Path.GetDirectoryName(executablePath));
        if (string.IsNullOrWhiteSpace(executableDirectory))
        {
            return false;
        }

        // An exact match on the agent's own directory, or any depth under the install root.
        // PathStartsWith needs a separator boundary, so a folder such as SolleTorX does not count.
        return string.Equals(executableDirectory, OwnInstallDirectory, StringComparison.OrdinalIgnoreCase)
               || (!string.IsNullOrWhiteSpace(OwnInstallRoot)
                   && PathStartsWith(executableDirectory, OwnInstallRoot));
    }

    private static string NormalizeDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        try
        {
            // Trimming the trailing separator makes directories comparable with exact string
            // equality.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unparseable path gives an empty string, which callers treat as no match.
            return string.Empty;
        }
    }

    private static bool PathMatchesAny(string normalizedPath, IEnumerable<string> prefixes)
    {
        return prefixes
            .Select(AppPolicy.NormalizeExecutablePath)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Any(prefix => PathStartsWith(normalizedPath, prefix));
    }

    /// <summary>
    /// Read on each call, so the result follows the current environment. Duplicates are removed
    /// because ProgramFiles and ProgramW6432 usually name the same folder.
    /// </summary>
    private static IReadOnlyList<string> GetTrustedInstallRoots()
    {
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetEnvironmentVariable("ProgramW6432") ?? string.Empty,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows)
        };

        return roots
            .Select(AppPolicy.NormalizeExecutablePath)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Guard-evaluation subjects for SYSTEM user snapshots: the configured
    /// <see cref="MonitoringOptions.ChildExecutionGuardUserSids"/>, trimmed and without blank entries.
    /// Empty when none are configured.
    /// </summary>
    public IReadOnlySet<string> GetConfiguredGuardUserSids()
    {
        return (_options.ChildExecutionGuardUserSids ?? Array.Empty<string>())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A prefix matches only on whole path components, e.g. C:\Program Files matches C:\Program
    /// Files\a.exe but not C:\Program FilesX\a.exe.
    /// </summary>
    private static bool PathStartsWith(string normalizedPath, string normalizedPrefix)
    {
        var normalizedPrefixCurrent = AppPolicy.NormalizeExecutablePath(normalizedPrefix);
        if (string.IsNullOrWhiteSpace(normalizedPath)
            || string.IsNullOrWhiteSpace(normalizedPrefixCurrent))
        {
            return false;
        }

        if (normalizedPath.Equals(normalizedPrefixCurrent, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!normalizedPath.StartsWith(normalizedPrefixCurrent, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return normalizedPath.Length > normalizedPrefixCurrent.Length
               && (normalizedPath[normalizedPrefixCurrent.Length] == Path.DirectorySeparatorChar
                   || normalizedPath[normalizedPrefixCurrent.Length] == Path.AltDirectorySeparatorChar);
    }
}
