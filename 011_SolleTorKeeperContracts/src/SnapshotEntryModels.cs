namespace SolleTor.Keeper.Contracts;

public sealed class ScheduledTaskInfo
{
    public string Name { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;

    public bool IsEnabled { get; init; }

    public string State { get; init; } = string.Empty;

    public string RunAsUser { get; init; } = string.Empty;

    public string RunLevel { get; init; } = string.Empty;

    public string CommandLine { get; init; } = string.Empty;

    public bool IsHidden { get; init; }

    public List<string> Triggers { get; init; } = [];
}

/// <summary>
/// A program started at sign-in from a Run key or a startup folder.
/// </summary>
public sealed class StartupEntryInfo
{
    public string Name { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string CommandLine { get; init; } = string.Empty;
}

/// <summary>
/// A program the system starts on its own, such as a service.
/// </summary>
public sealed class SystemStartInfo
{
    public string Name { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string StartMode { get; init; } = string.Empty;

    public string State { get; init; } = string.Empty;

    public string RunAsUser { get; init; } = string.Empty;

    public string CommandLine { get; init; } = string.Empty;
}

/// <summary>
/// A WMI event filter, consumer or binding that can start code.
/// </summary>
public sealed class WmiPersistenceInfo
{
    public string SurfaceType { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Query { get; init; } = string.Empty;

    public string CommandLine { get; init; } = string.Empty;

    public string Details { get; init; } = string.Empty;
}

public sealed class FamilySafetySystemFile
{
    public string Name { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;

    public bool Exists { get; init; }

    public string? Version { get; init; }

    public DateTimeOffset? LastWriteUtc { get; init; }
}

public sealed class SystemFileIntegrityInfo
{
    public string Name { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;

    public bool Exists { get; init; }

    public string? Version { get; init; }

    public string? OriginalFilename { get; init; }
}

/// <summary>
/// A service, task or startup entry that runs elevated and that a standard user may be able to
/// take over.
/// </summary>
public sealed class PrivilegeEscalationSurface
{
    public string SurfaceType { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string RunAsUser { get; init; } = string.Empty;

    public bool RunsElevated { get; init; }

    public string CommandLine { get; init; } = string.Empty;

    public string ExecutablePath { get; init; } = string.Empty;

    public bool IsWritableByStandardUsers { get; init; }

    public string WritableBy { get; init; } = string.Empty;

    public bool HasUnquotedPath { get; init; }

    public string RiskReason { get; init; } = string.Empty;
}
