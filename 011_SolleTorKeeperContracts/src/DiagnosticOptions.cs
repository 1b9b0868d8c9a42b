namespace SolleTor.Keeper.Contracts;

/// <summary>
/// User options that influence how the diagnostic report interprets the current machine.
/// </summary>
public sealed class DiagnosticOptions
{
    /// <summary>
    /// When null, no specific child account is expected.
    /// </summary>
    public string? ExpectedChildUserName { get; init; }

    public string MonitorServiceName { get; init; } = "SolleTor.Keeper.MR";

    public List<string> WatchedChildUserNames { get; init; } = [];

    public List<string> WatchedChildSids { get; init; } = [];

    /// <summary>
    /// With the 15-minute default, a monitor file last written 20 minutes before capture counts as
    /// older than the threshold.
    /// </summary>
    public TimeSpan StaleHealthThreshold { get; init; } = TimeSpan.FromMinutes(15);

    public List<RepairExecutionResult> RepairHistory { get; init; } = [];
}
