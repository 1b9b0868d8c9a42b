/*
 * Holds the result of one diagnostic run: the snapshot it was built from, the findings drawn from
 * it, and a summary of counts and a headline. An archive document wraps that report together with
 * the options used, a context and the repair history. Every property is init-only, so a reference
 * is fixed once the object is built, but the contents of each list can still change.
 */
namespace SolleTor.Keeper.Contracts;

public enum FindingSeverity
{
    Informational,
    /// <summary>
    /// Information is an alias of Informational, so both names share the value 0. Warning continues
    /// from there at 1, followed by Error at 2, Critical at 3 and Blocking at 4.
    /// </summary>
    Information = Informational,
    Warning,
    Error,
    Critical,
    Blocking
}

public enum FindingCategory
{
    FamilySafety,
    Accounts,
    Services,
    Security,
    Reporting,
    Persistence,
    Repair,
    SecurityReview,
    Keeper,
    Startup,
    /// <summary>
    /// Account and Reports are aliases equal to Accounts (1) and Reporting (4). Because they come
    /// last, no other member's value shifts.
    /// </summary>
    Account = Accounts,
    Reports = Reporting
}

/// <summary>
/// Full diagnostic report built from one system snapshot.
/// </summary>
public sealed class DiagnosticReport
{
    public MachineSnapshot Snapshot { get; init; } = new();

    public List<DiagnosticFinding> Findings { get; init; } = [];

    public MachineSummary Summary { get; init; } = new();
}

/// <summary>
/// Top-level counts and a simple health headline derived from findings.
/// </summary>
public sealed class MachineSummary
{
    public string Headline { get; init; } = "Healthy";

    public string HeadlineDescription { get; init; } = string.Empty;

    public int TotalFindings { get; init; }

    public int CriticalFindings { get; init; }

    public int ErrorFindings { get; init; }

    public int WarningFindings { get; init; }

    public int InformationalFindings { get; init; }
}

/// <summary>
/// Diagnostic/repair archive payload.
/// </summary>
public sealed class DiagnosticReportArchiveDocument
{
    public int SchemaVersion { get; init; } = 1;

    public string ArchiveId { get; init; } = string.Empty;

    /// <summary>
    /// The default is read from the clock when the document is constructed, so it records creation
    /// time unless a caller sets it.
    /// </summary>
    public DateTimeOffset ArchivedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DiagnosticReportArchiveContext Context { get; init; } = new();

    public DiagnosticOptions Options { get; init; } = new();

    public DiagnosticReport Report { get; init; } = new();

    public List<RepairExecutionResult> RepairHistory { get; init; } = [];
}
