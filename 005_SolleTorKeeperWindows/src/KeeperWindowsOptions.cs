namespace SolleTor.Keeper.Windows;

/// <summary>
/// Configures the Windows integration defaults shared by the keeper agent components.
/// </summary>
public sealed class KeeperWindowsOptions
{
    /// <summary>
    /// Gets the Windows service name of the local monitor service.
    /// </summary>
    public string MonitorServiceName { get; init; } = "SolleTor.Keeper.MR";

    /// <summary>
    /// Gets the shared SolleTor data root used by monitor-owned runtime files.
    /// </summary>
    /// <remarks>
    /// The default resolves under <c>%ProgramData%\SolleTor</c>. Environment variables in the value are
    /// expanded, and the value can be set for tests or custom hosts.
    /// </remarks>
    public string DataRootPath { get; init; } = @"%ProgramData%\SolleTor";

    /// <summary>
    /// Gets the path to the monitor diagnostics file.
    /// </summary>
    public string DiagnosticsRelativePath { get; init; } = @"logs\monitor.jsonl";

    /// <summary>
    /// Gets the path to the persisted enterprise policy file.
    /// </summary>
    public string PolicyRelativePath { get; init; } = @"state\policies.json";

    /// <summary>
    /// Gets the path to the persisted compiled usage-rule file.
    /// </summary>
    public string UsageRelativePath { get; init; } = @"state\usage.json";

    /// <summary>
    /// Gets the folder where Keeper diagnostic reports are written, relative
    /// to <see cref="DataRootPath"/>.
    /// </summary>
    public string KeeperReportsRelativePath { get; init; } = @"keeper-reports";

    /// <summary>
    /// Gets the repair-history file, relative to <see cref="DataRootPath"/>.
    /// </summary>
    public string KeeperRepairHistoryRelativePath { get; init; } = @"state\keeper-repair-history.json";

    /// <summary>
    /// Resolves the data root to an absolute path after expanding environment variables.
    /// </summary>
    public string ResolveDataRootPath()
    {
        // A null DataRootPath becomes an empty string here, and Path.GetFullPath rejects an empty
        // or whitespace-only path, so a blank root fails instead of falling back to the default.
        var sourcePath = Environment.ExpandEnvironmentVariables((DataRootPath ?? string.Empty).Trim());
        // A relative root resolves against the process working directory, which for a service is
        // usually not the install folder.
        return Path.GetFullPath(sourcePath);
    }

    /// <summary>
    /// Resolves the absolute path of the issue-report folder.
    /// </summary>
    public string ResolveKeeperReportsPath()
    {
        // If the relative part is absolute or rooted, Path.Combine drops the data root and the
        // returned path lies outside it.
        return Path.GetFullPath(Path.Combine(ResolveDataRootPath(), KeeperReportsRelativePath));
    }

    /// <summary>
    /// Resolves the absolute path of the repair-history file.
    /// </summary>
    public string ResolveKeeperRepairHistoryPath()
    {
        // GetFullPath also collapses ".." segments, so a relative value such as "..\x" can point
        // above the data root.
        return Path.GetFullPath(Path.Combine(ResolveDataRootPath(), KeeperRepairHistoryRelativePath));
    }

    /// <summary>
    /// Resolves the absolute path of the policy file.
    /// </summary>
    public string ResolvePolicyPath()
    {
        // The root is expanded again on every call, so changes to environment variables after
        // startup show up in later results.
        return Path.GetFullPath(Path.Combine(ResolveDataRootPath(), PolicyRelativePath));
    }
}
