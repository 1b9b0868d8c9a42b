/*
 * Decides which executable paths a child process may run from. It normalizes configured paths and
 * matches a candidate path against them. NormalizeExecutablePath is the common funnel: every list
 * builder and every match call passes input through it, and an unusable entry becomes an empty
 * string that is skipped, never matched. Allowed roots are the Windows and Program Files folders
 * plus custom entries from CompanionConfiguration, blocked entries come only from configuration,
 * and Windows\Temp is returned as a separate denied list. Two narrow checks recognize the Defender
 * session helper and OneDrive binaries by their exact folder layout rather than by a path prefix.
 */
using System.Text.RegularExpressions;

namespace SolleTor.Keeper.Windows;

public static class ChildProcessExecutionPolicy
{
    /// <summary>
    /// Folders that must follow the drive, "Users" and the user-name segment, in this order, for
    /// IsWellKnownPerUserApp to accept a path.
    /// </summary>
    private static readonly string[] OneDriveProfileSubpathSegments =
    {
        "AppData",
        "Local",
        "Microsoft",
        "OneDrive"
    };

    /// <summary>
    /// Only these file names are checked for the OneDrive folder layout; names compare
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> OneDriveImageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "onedrive.exe",
        "onedrivestandaloneupdater.exe",
        "filecoauth.exe",
        "filesynchelper.exe",
        "microsoft.sharepoint.exe",
        "onedrivelauncher.exe",
        "onedrivesetup.exe",
        "onedrive.sync.service.exe"
    };

    private static readonly HashSet<string> DefenderPlatformImageNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "DefenderSessionHelper.exe"
    };

    /// <summary>
    /// Matches a version folder name made of dot-separated digit groups with an optional "-digits"
    /// suffix, such as "1.2.3-4"; a single group such as "12" does not match.
    /// </summary>
    private static readonly Regex DefenderPlatformVersionSegment = new(
        @"^[0-9]+(?:\.[0-9]+)+(?:-[0-9]+)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// True when <paramref name="executablePath"/> is the Microsoft Defender session helper inside a
    /// versioned Defender platform directory. Not a prefix or directory grant.
    /// </summary>
    public static bool IsWellKnownSystemComponent(string? executablePath)
    {
        var normalized = NormalizeExecutablePath(executablePath);
        if (!DefenderPlatformImageNames.Contains(Path.GetFileName(normalized)))
        {
            return false;
        }

        // The helper's grandparent folder must equal ProgramData\Microsoft\Windows
        // Defender\Platform, after both sides are normalized the same way.
        var platformRoot = Path.Combine(
            NormalizeExecutablePath(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData)),
            "Microsoft",
            "Windows Defender",
            "Platform");
        var versionDirectory = Path.GetDirectoryName(normalized) ?? string.Empty;
        // The exact parent check means a helper nested one folder deeper under the version folder
        // is rejected.
        return string.Equals(
                Path.GetDirectoryName(versionDirectory),
                platformRoot,
                StringComparison.OrdinalIgnoreCase)
            && DefenderPlatformVersionSegment.IsMatch(Path.GetFileName(versionDirectory));
    }

    /// <summary>
    /// True when <paramref name="executablePath"/> is installed under a known OneDrive profile folder.
    /// Does not imply <see cref="IsWellKnownSystemComponent"/>.
    /// </summary>
    public static bool IsWellKnownPerUserApp(string? executablePath)
    {
        var normalized = NormalizeExecutablePath(executablePath);
        if (string.IsNullOrWhiteSpace(normalized)
            || !OneDriveImageNames.Contains(Path.GetFileName(normalized)))
        {
            return false;
        }

        // A path such as C:\Users\name\AppData\Local\Microsoft\OneDrive\onedrive.exe splits into 8
        // segments, and segments[0] is the drive.
        var segments = normalized.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        // Eight segments is the minimum: drive, Users, user name, the four OneDrive folders and
        // the file. Extra folders after OneDrive are still accepted.
        if (segments.Length < 3 + OneDriveProfileSubpathSegments.Length + 1
            || !segments[1].Equals("Users", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        for (var index = 0; index < OneDriveProfileSubpathSegments.Length; index++)
        {
            if (!segments[3 + index]
                .Equals(OneDriveProfileSubpathSegments[index], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static IReadOnlyList<string> GetDefaultAllowedExecutablePaths()
    {
        var windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // ProgramW6432 may be unset, so it falls back to empty, which normalization then drops;
        // when it equals ProgramFiles the duplicate is removed.
        var programW6432Path = Environment.GetEnvironmentVariable("ProgramW6432") ?? string.Empty;

        return NormalizeExecutablePaths(new[]
        {
            windowsPath,
            programFilesPath,
            programFilesX86Path,
            programW6432Path
        });
    }

    public static IReadOnlyList<string> GetAllowedExecutablePaths()
    {
        return NormalizeExecutablePaths(
            GetDefaultAllowedExecutablePaths()
                .Concat(CompanionConfiguration.GetCustomAllowedExecutablePaths()));
    }

    public static IReadOnlyList<string> GetBlockedExecutablePaths()
    {
        return NormalizeExecutablePaths(
            CompanionConfiguration.GetCustomBlockedExecutablePaths());
    }

    /// <summary>
    /// Drops entries that normalize to empty, removes case-insensitive duplicates and sorts the
    /// rest, so the result is stable for a given input set.
    /// </summary>
    public static IReadOnlyList<string> NormalizeExecutablePaths(IEnumerable<string> paths)
    {
        return paths
            .Select(NormalizeExecutablePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns a fully qualified path without trailing separators, or an empty string for anything
    /// that cannot be used as a match entry.
    /// </summary>
    public static string NormalizeExecutablePath(string? value)
    {
        // Spaces are trimmed before quotes, so a quoted path with spaces inside the quotes keeps
        // those inner spaces.
        var trimmed = (value ?? string.Empty).Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        if (trimmed.EndsWith(@"\*", StringComparison.Ordinal)
            || trimmed.EndsWith("/*", StringComparison.Ordinal))
        {
            trimmed = trimmed[..^2];
        }

        // Any other trailing wildcard, such as "C:\Tools\a*", cannot be expressed as a root and
        // yields empty.
        if (trimmed.EndsWith("*", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        try
        {
            // Expansion happens before the qualification check, so "%ProgramFiles%\App" passes
            // while a bare "App" or "\App" returns empty.
            var expanded = Environment.ExpandEnvironmentVariables(trimmed);
            if (!Path.IsPathFullyQualified(expanded))
            {
                return string.Empty;
            }

            var fullPath = Path.GetFullPath(expanded);
            var pathRoot = Path.GetPathRoot(fullPath);
            // A drive root keeps its separator ("C:\" stays "C:\"); any other path loses trailing
            // separators so entries compare equal regardless of a final slash.
            return string.Equals(fullPath, pathRoot, StringComparison.OrdinalIgnoreCase)
                ? fullPath
                : fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// True when <paramref name="executablePath"/> matches an allowlist entry: either the same exact
    /// .exe path, or the same directory / a subdirectory of an allowed directory.
    /// </summary>
    public static bool IsExecutablePathAllowed(
        string? executablePath,
        IEnumerable<string> allowedPaths)
    {
        return PathMatchesConfiguredPaths(executablePath, allowedPaths);
    }

    public static bool IsExecutablePathBlocked(
        string? executablePath,
        IEnumerable<string> blockedPaths)
    {
        return PathMatchesConfiguredPaths(executablePath, blockedPaths);
    }

    /// <summary>
    /// Entries are normalized here as well, so callers may pass raw configuration values. The first
    /// hit returns true.
    /// </summary>
    private static bool PathMatchesConfiguredPaths(
        string? executablePath,
        IEnumerable<string> configuredPaths)
    {
        var normalized = NormalizeExecutablePath(executablePath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        foreach (var entry in configuredPaths.Select(NormalizeExecutablePath))
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                continue;
            }

            // An entry ending in .exe only matches that exact file; any other entry is treated as
            // a directory root.
            if (IsExecutableFilePath(entry))
            {
                if (string.Equals(normalized, entry, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                continue;
            }

            if (IsPathUnderRoot(normalized, entry))
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsExecutableFilePath(string path)
    {
        return string.Equals(
            Path.GetExtension(path),
            ".exe",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expects both arguments already normalized; comparison is case-insensitive and purely
    /// textual.
    /// </summary>
    public static bool IsPathUnderRoot(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        // Appending a separator prevents sibling prefixes from matching: root "C:\Program Files"
        // does not match "C:\Program FilesX\a.exe". Root "C:\" trims to "C:" and gives prefix
        // "C:\".
        var normalizedRoot = root.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        var rootPrefix = normalizedRoot + Path.DirectorySeparatorChar;

        return path.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty list when the Windows folder cannot be resolved, otherwise just the
    /// normalized Windows\Temp folder.
    /// </summary>
    public static IReadOnlyList<string> GetDeniedWindowsWritableExecutablePaths()
    {
        var windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrWhiteSpace(windowsPath))
        {
            return Array.Empty<string>();
        }

        var tempPath = Path.Combine(windowsPath, "Temp");
        return NormalizeExecutablePaths(new[]
        {
            tempPath
        });
    }
}
