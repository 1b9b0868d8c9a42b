namespace SolleTor.Keeper.Windows;

public sealed class KeeperWindowsOptions
{
    public string MonitorServiceName { get; init; } = "SolleTor.Keeper.MR";

    public string DataRootPath { get; init; } = @"%ProgramData%\SolleTor";

    public string DiagnosticsRelativePath { get; init; } = @"logs\monitor.jsonl";

    public string PolicyRelativePath { get; init; } = @"state\policies.json";

    public string UsageRelativePath { get; init; } = @"state\usage.json";

    public string KeeperReportsRelativePath { get; init; } = "keeper-reports";

    public string KeeperRepairHistoryRelativePath { get; init; } = @"state\keeper-repair-history.json";

    /// <summary>
    /// Environment variables are expanded before the path is made absolute. Unknown variables stay
    /// literal, and a null or blank root resolves against the current directory.
    /// </summary>
    public string ResolveDataRootPath()
    {
        var expanded = Environment.ExpandEnvironmentVariables((DataRootPath ?? string.Empty).Trim());
        return Path.GetFullPath(expanded);
    }

    /// <summary>
    /// Each relative path is combined with the resolved root. A rooted relative value would replace
    /// the root entirely.
    /// </summary>
    public string ResolveKeeperReportsPath() =>
        Path.GetFullPath(Path.Combine(ResolveDataRootPath(), KeeperReportsRelativePath));

    public string ResolveKeeperRepairHistoryPath() =>
        Path.GetFullPath(Path.Combine(ResolveDataRootPath(), KeeperRepairHistoryRelativePath));

    public string ResolvePolicyPath()
    {
        return Path.GetFullPath(Path.Combine(ResolveDataRootPath(), PolicyRelativePath));
    }
}
