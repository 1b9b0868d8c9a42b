using SolleTor.Keeper.MR.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Turns the configured data root and state file paths into full paths: environment variables are
/// expanded, and a relative file path lands under the data root.
/// </summary>
public static class MonitoringPathResolver
{
    public static string ResolveDataRootPath(MonitoringOptions options)
    {
        return Path.GetFullPath(Expand(options.DataRootPath));
    }

    /// <summary>
    /// A rooted path is used as given, so an override may point outside the data root.
    /// </summary>
    public static string ResolveFilePath(MonitoringOptions options, string path)
    {
        var expanded = Expand(path);
        return Path.IsPathRooted(expanded)
            ? Path.GetFullPath(expanded)
            : Path.GetFullPath(Path.Combine(ResolveDataRootPath(options), expanded));
    }

    private static string Expand(string? path)
    {
        var expanded = Environment.ExpandEnvironmentVariables((path ?? string.Empty).Trim());
        // The defaults are written with backslashes; elsewhere they become the platform separator.
        return Path.DirectorySeparatorChar == '\\' ? expanded : expanded.Replace('\\', Path.DirectorySeparatorChar);
    }
}
