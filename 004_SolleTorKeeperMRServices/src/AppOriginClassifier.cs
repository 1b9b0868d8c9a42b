using SolleTor.Keeper.MR.Models;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Sorts an executable by where it was installed: "windows" and "program_files" are the
/// administrator-controlled roots, "user_profile" is anything under a user's profile (writable by
/// the child), "other" is any other folder and "unknown" a missing path.
/// </summary>
public static class AppOriginClassifier
{
    private const string Unknown = "unknown";
    private const string Windows = "windows";
    private const string ProgramFiles = "program_files";
    private const string UserProfile = "user_profile";
    private const string Other = "other";

    public static string OriginClassFor(string? executablePath)
    {
        var path = AppPolicy.NormalizeExecutablePath(executablePath ?? string.Empty);
        if (path.Length == 0)
        {
            return Unknown;
        }

        if (IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.Windows)))
        {
            return Windows;
        }

        if (IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
            || IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
            || IsUnder(path, Environment.GetEnvironmentVariable("ProgramW6432")))
        {
            return ProgramFiles;
        }

        // A drive-rooted profile path such as C:\Users\ann\... has "Users" as its second segment.
        var segments = path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        return segments.Length > 3 && segments[1].Equals("Users", StringComparison.OrdinalIgnoreCase)
            ? UserProfile
            : Other;
    }

    /// <summary>
    /// True for the administrator-controlled roots.
    /// </summary>
    public static bool IsTrusted(string originClass) => originClass is Windows or ProgramFiles;

    private static bool IsUnder(string path, string? root)
    {
        var normalizedRoot = AppPolicy.NormalizeExecutablePath(root ?? string.Empty);
        return normalizedRoot.Length > 0
            && path.Length > normalizedRoot.Length
            && path.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)
            && (path[normalizedRoot.Length] == Path.DirectorySeparatorChar || path[normalizedRoot.Length] == Path.AltDirectorySeparatorChar);
    }
}
