namespace SolleTor.Keeper.Contracts;

/// <summary>
/// One problem or observation the diagnostic analyzer found in a snapshot.
/// </summary>
public sealed class DiagnosticFinding
{
    public string Id { get; init; } = string.Empty;

    public FindingSeverity Severity { get; init; }

    public FindingCategory Category { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public List<FindingEvidence> Evidence { get; init; } = [];

    public List<RepairActionDefinition> SuggestedRepairs { get; init; } = [];
}

/// <summary>
/// A labelled value that shows why a finding was raised.
/// </summary>
public sealed class FindingEvidence
{
    public string Label { get; init; } = string.Empty;

    public string Value { get; init; } = string.Empty;
}

/// <summary>
/// A repair that an executor can run, named by its action key and the target it acts on.
/// </summary>
public sealed class RepairActionDefinition
{
    public string ActionKey { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string Target { get; init; } = string.Empty;

    public bool CanExecuteLocally { get; init; }

    public bool RequiresConfirmation { get; init; }
}

/// <summary>
/// The outcome of one repair run, kept in the repair history.
/// </summary>
public sealed class RepairExecutionResult
{
    public string ActionKey { get; init; } = string.Empty;

    public string Target { get; init; } = string.Empty;

    public bool Succeeded { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// The Windows or HRESULT code of a failure, when the executor had one.
    /// </summary>
    public int? ErrorCode { get; init; }

    public DateTimeOffset ExecutedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Where and by what program an archived report was written.
/// </summary>
public sealed class DiagnosticReportArchiveContext
{
    public string ApplicationName { get; init; } = string.Empty;

    public string ApplicationVersion { get; init; } = string.Empty;

    public string MachineName { get; init; } = string.Empty;

    public string UserName { get; init; } = string.Empty;

    public string OperatingSystem { get; init; } = string.Empty;

    public string ProcessArchitecture { get; init; } = string.Empty;

    public bool Is64BitOperatingSystem { get; init; }

    public bool IsElevated { get; init; }

    public string ProcessPath { get; init; } = string.Empty;
}
