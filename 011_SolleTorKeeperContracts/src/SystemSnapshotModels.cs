/*
 * Describes machine state captured at one moment: accounts, the monitor service and its data
 * files, persistence entries, family-safety components, accessibility binaries, event logs,
 * privilege-escalation surfaces, the recovery environment and BitLocker. MachineSnapshot is the
 * root and creates every section with new(), so by default no section is null even when a
 * collector fills nothing in. Facts that may be unknown are held in nullable types or behind an
 * IsStatusAvailable flag, and text fields default to empty strings or to Unknown.
 */
namespace SolleTor.Keeper.Contracts;

/// <summary>
/// Snapshot of local machine state captured at a single point in time.
/// </summary>
public sealed class MachineSnapshot
{
    /// <summary>
    /// Evaluated at construction, so unless a collector sets it, it records when the object was
    /// created.
    /// </summary>
    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public AccountSnapshot Accounts { get; init; } = new();

    public ServiceSnapshot MonitorService { get; init; } = new();

    public MonitorHealthSnapshot MonitorHealth { get; init; } = new();

    public PersistenceSnapshot Persistence { get; init; } = new();

    public FamilySafetySnapshot FamilySafety { get; init; } = new();

    public AccessibilitySnapshot Accessibility { get; init; } = new();

    public SystemLogSnapshot SystemLogs { get; init; } = new();

    public PrivilegeEscalationSnapshot PrivilegeEscalation { get; init; } = new();

    public RecoveryEnvironmentSnapshot RecoveryEnvironment { get; init; } = new();

    public BitLockerProtectionSnapshot BitLockerProtection { get; init; } = new();
}

public sealed class AccountSnapshot
{
    public List<LocalUserAccount> LocalUsers { get; init; } = [];

    /// <summary>
    /// Kept as plain names, separate from LocalUserAccount.IsAdministrator, so the model does not
    /// link the two lists.
    /// </summary>
    public List<string> AdministratorMembers { get; init; } = [];
}

public sealed class LocalUserAccount
{
    public string UserName { get; init; } = string.Empty;

    public string? DisplayName { get; init; }

    public string? Sid { get; init; }

    public bool IsEnabled { get; init; }

    public bool IsAdministrator { get; init; }

    public bool IsBuiltIn { get; init; }

    /// <summary>
    /// PasswordRequired and HasBlankPassword are nullable, so consumers must treat null as a third
    /// state distinct from false.
    /// </summary>
    public bool? PasswordRequired { get; init; }

    public bool? HasBlankPassword { get; init; }

    public DateTimeOffset? PasswordLastSetUtc { get; init; }
}

public sealed class ServiceSnapshot
{
    /// <summary>
    /// This default matches the default of DiagnosticOptions.MonitorServiceName.
    /// FamilySafetySnapshot overrides it through an object initializer for its own services.
    /// </summary>
    public string ServiceName { get; init; } = "SolleTor.Keeper.MR";

    public bool IsInstalled { get; init; }

    /// <summary>
    /// Status and StartMode are free text rather than enums, so any comparison depends on the exact
    /// strings a collector writes.
    /// </summary>
    public string? Status { get; init; }

    public string? StartMode { get; init; }

    public string? BinaryPath { get; init; }
}

public sealed class MonitorHealthSnapshot
{
    public string DataRootPath { get; init; } = string.Empty;

    public string DiagnosticsFilePath { get; init; } = string.Empty;

    public string UsageFilePath { get; init; } = string.Empty;

    public bool DiagnosticsFileExists { get; init; }

    /// <summary>
    /// Each write time is nullable and travels with its own Exists flag, so a reader can tell a
    /// missing file from a missing timestamp.
    /// </summary>
    public DateTimeOffset? DiagnosticsLastWriteUtc { get; init; }

    public bool UsageFileExists { get; init; }

    public DateTimeOffset? UsageLastWriteUtc { get; init; }
}

public sealed class PersistenceSnapshot
{
    public List<ScheduledTaskInfo> ScheduledTasks { get; init; } = [];

    public List<StartupEntryInfo> StartupEntries { get; init; } = [];

    public List<SystemStartInfo> SystemStarts { get; init; } = [];

    public List<WmiPersistenceInfo> WmiPersistence { get; init; } = [];
}

public sealed class FamilySafetySnapshot
{
    /// <summary>
    /// The object initializer replaces ServiceSnapshot's default name, so these two entries carry
    /// WpcMonSvc and SolleTor.Keeper.RS instead of the monitor's name.
    /// </summary>
    public ServiceSnapshot ParentalControlsService { get; init; } = new() { ServiceName = "WpcMonSvc" };

    public ServiceSnapshot CompanionService { get; init; } = new() { ServiceName = "SolleTor.Keeper.RS" };

    public bool ParentalControlsRegistryKeyExists { get; init; }

    public List<ScheduledTaskInfo> ScheduledTasks { get; init; } = [];

    public List<FamilySafetySystemFile> SystemFiles { get; init; } = [];

    public string? ParentalControlsServiceDllPath { get; init; }

    public bool ParentalControlsServiceRegistryKeyExists { get; init; }

    public bool ParentalControlsServiceRegistryBaselineExists { get; init; }

    public DateTimeOffset? ParentalControlsServiceRegistryBaselineCapturedAtUtc { get; init; }

    /// <summary>
    /// This is an empty string, not null, when no build is recorded.
    /// </summary>
    public string ParentalControlsServiceRegistryBaselineWindowsBuild { get; init; } = string.Empty;

    public bool ParentalControlsServiceRegistryBaselineMatchesWindowsBuild { get; init; }

    /// <summary>
    /// Verbatim strings keep the backslashes literal. These are only defaults and can be replaced
    /// at initialization.
    /// </summary>
    public string ParentalControlsServiceRegistryKeyPath { get; init; } = @"HKLM\SYSTEM\CurrentControlSet\Services\WpcMonSvc";

    public string ParentalControlsRegistryKeyPath { get; init; } = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Parental Controls\Config";
}

public sealed class AccessibilitySnapshot
{
    public List<SystemFileIntegrityInfo> Binaries { get; init; } = [];
}

/// <summary>
/// Recent Windows event history used for reviewing Keeper-related activity after the fact.
/// </summary>
public sealed class SystemLogSnapshot
{
    /// <summary>
    /// Computed at construction as 90 days before the current UTC time. Two snapshots built on
    /// different days therefore cover different windows unless a collector sets the value.
    /// </summary>
    public DateTimeOffset SinceUtc { get; init; } = DateTimeOffset.UtcNow.AddDays(-90);

    public List<SystemEventInfo> Events { get; init; } = [];

    /// <summary>
    /// Events and ReadErrors can both be non-empty, so a report may hold events from readable logs
    /// next to errors for the others.
    /// </summary>
    public List<SystemLogReadError> ReadErrors { get; init; } = [];
}

/// <summary>
/// Summary of one Windows event entry collected from the local event log.
/// </summary>
public sealed class SystemEventInfo
{
    public string LogName { get; init; } = string.Empty;

    public string ProviderName { get; init; } = string.Empty;

    /// <summary>
    /// EventId is kept together with LogName and ProviderName because, in Windows event logs, the
    /// same number can mean different things under different providers.
    /// </summary>
    public int EventId { get; init; }

    public string Level { get; init; } = string.Empty;

    public DateTimeOffset? CreatedUtc { get; init; }

    /// <summary>
    /// Unset text fields are empty strings, not null, so consumers can test for empty without also
    /// checking for null.
    /// </summary>
    public string ActorUserName { get; init; } = string.Empty;

    public string TargetUserName { get; init; } = string.Empty;

    public string TargetSid { get; init; } = string.Empty;

    public string TargetGroupName { get; init; } = string.Empty;

    public string MemberName { get; init; } = string.Empty;

    public string MemberSid { get; init; } = string.Empty;

    public string ProcessName { get; init; } = string.Empty;

    public string ProcessCommandLine { get; init; } = string.Empty;

    public string ServiceName { get; init; } = string.Empty;

    public string ElevationType { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// A non-fatal error encountered while trying to read one of the local event logs.
/// </summary>
public sealed class SystemLogReadError
{
    public string LogName { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Captures surfaces that can grant elevated execution, helper-process takeover,
/// or other privilege-escalation paths for a local standard user.
/// </summary>
public sealed class PrivilegeEscalationSnapshot
{
    public List<PrivilegeEscalationSurface> Surfaces { get; init; } = [];
}

/// <summary>
/// Captures the local Windows Recovery Environment state.
/// </summary>
public sealed class RecoveryEnvironmentSnapshot
{
    /// <summary>
    /// Check this flag first. When it is false, IsEnabled keeps its false default, and that does
    /// not by itself show that the environment is disabled.
    /// </summary>
    public bool IsStatusAvailable { get; init; }

    public bool IsEnabled { get; init; }

    public string StatusText { get; init; } = "Unknown";

    public string Location { get; init; } = string.Empty;

    public bool RequiresElevation { get; init; }

    public string RawInfo { get; init; } = string.Empty;

    public string Error { get; init; } = string.Empty;
}

/// <summary>
/// Captures the BitLocker protection and encryption state of the OS volume.
/// </summary>
public sealed class BitLockerProtectionSnapshot
{
    /// <summary>
    /// When this flag is false, IsProtected and IsEncrypted keep their false defaults, and
    /// ProtectionStatus and ConversionStatus stay Unknown.
    /// </summary>
    public bool IsStatusAvailable { get; init; }

    public bool IsProtected { get; init; }

    public bool IsEncrypted { get; init; }

    public string Volume { get; init; } = string.Empty;

    public string ProtectionStatus { get; init; } = "Unknown";

    public string ConversionStatus { get; init; } = "Unknown";

    /// <summary>
    /// This is null, not 0, when no percentage is known, so 0 remains a real reading.
    /// </summary>
    public int? EncryptionPercentage { get; init; }

    public bool RequiresElevation { get; init; }

    public string Error { get; init; } = string.Empty;
}
