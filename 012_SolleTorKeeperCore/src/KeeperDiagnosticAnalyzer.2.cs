/*
 * Turns a captured MachineSnapshot into a sorted DiagnosticReport of findings about whether a
 * child's Windows sign-in can get around SolleTor Keeper and Windows Family Safety. Analyze runs a
 * fixed sequence of static checks that each append to one shared list: accounts, the watched
 * child, Keeper's own services, event logs, SYSTEM-run tasks and services, startup and WMI hooks,
 * remote access services, Family Safety services, tasks, files and registry, and accessibility
 * binaries. Most checks find the watched child through CreateWatchedChildTargets, which merges
 * configured names and SIDs with the snapshot's local users. Command text is inspected only after
 * NormalizeCommandLineForInspection lowercases it and turns slashes into backslashes. The list is
 * then ordered by severity and title and counted into a summary headline.
 */
using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Core;

public sealed class KeeperDiagnosticAnalyzer : IDiagnosticAnalyzer
{
    /// <summary>
    /// Names of Keeper's two services. The internal names are fallback repair targets and the
    /// display names label evidence. IsManagedSolleTorKeeperSystemStart skips a service as Keeper's
    /// own only when its name or display name and its command line both point to the same one of
    /// these services.
    /// </summary>
    private const string ProductServiceInternalName = "SolleTor.Keeper.MR";
    private const string ProductServiceDisplayName = "SolleTor Keeper MR";
    private const string ProductServiceExecutableName = "SolleTor.Keeper.MR.exe";
    private const string CompanionServiceInternalName = "SolleTor.Keeper.RS";
    private const string CompanionServiceDisplayName = "SolleTor Keeper RS";
    private const string CompanionServiceExecutableName = "SolleTor.Keeper.RS.exe";
    /// <summary>
    /// Family Safety binaries compared by name, ignoring case, against
    /// snapshot.FamilySafety.SystemFiles. A name counts as missing when no record has it or its
    /// record says the file does not exist. The missing names feed the missing-files finding and
    /// the evidence text of the service findings.
    /// </summary>
    private static readonly string[] RequiredFamilySafetyFiles =
    [
        "Wpc.dll",
        "WpcApi.dll",
        "WpcDesktopMonSvc.dll",
        "WpcMon.exe",
        "WpcRefreshTask.dll",
        "WpcWebFilter.dll"
    ];
    /// <summary>
    /// Task paths that AnalyzeFamilySafetyTasks looks up one at a time by exact path, ignoring
    /// case. Each path with no captured task yields its own Error finding, and only the first path
    /// also has its command checked for WpcMon.exe in system32.
    /// </summary>
    private static readonly string[] RequiredFamilySafetyTaskPaths =
    [
        "\\Microsoft\\Windows\\Shell\\FamilySafetyMonitor",
        "\\Microsoft\\Windows\\Shell\\FamilySafetyRefreshTask"
    ];
    /// <summary>
    /// Maps each accessibility binary's on-disk name to the original file names its version
    /// resource may report, including .mui forms and alternate names. Keys ignore case, as does the
    /// comparison in IsExpectedAccessibilityOriginalFilename. A binary whose name is not a key
    /// passes only by reporting its own name.
    /// </summary>
    private static readonly Dictionary<string, string[]> ExpectedAccessibilityOriginalFileNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["sethc.exe"] = ["sethc.exe", "sethc.exe.mui"],
            ["utilman.exe"] = ["utilman.exe", "utilman.exe.mui", "utilman2.exe", "utilman2.exe.mui"],
            ["osk.exe"] = ["osk.exe", "osk.exe.mui"],
            ["narrator.exe"] = ["narrator.exe", "narrator.exe.mui", "sr.exe", "sr.exe.mui"],
            ["magnify.exe"] = ["magnify.exe", "magnify.exe.mui", "screenmagnifier.exe", "screenmagnifier.exe.mui"]
        };
    /// <summary>
    /// Lowercase fragments searched as plain substrings in a service's normalized name, display
    /// name and command line. The first fragment in list order that matches is the one named in the
    /// finding, so text matching both 'gotoassist' and 'logmein' reports 'gotoassist'. Multi-word
    /// keywords such as 'chrome remote desktop' match only when the whole phrase is present.
    /// </summary>
    private static readonly string[] RemoteManagementKeywords =
    [
        "anydesk",
        "atera",
        "beyondtrust",
        "bomgar",
        "chrome remote desktop",
        "chromoting",
        "connectwise",
        "dwagent",
        "gotoassist",
        "gotomypc",
        "kaseya",
        "logmein",
        "meshagent",
        "ninjaone",
        "ninjarmm",
        "radmin",
        "realvnc",
        "remote utilities",
        "remotepc",
        "rustdesk",
        "screenconnect",
        "splashtop",
        "syncro",
        "tacticalrmm",
        "teamviewer",
        "tightvnc",
        "ultravnc",
        "zoho assist"
    ];

    public DiagnosticReport Analyze(MachineSnapshot snapshot, DiagnosticOptions? options = null)
    {
        // A null options argument is replaced with defaults, so every helper below can read
        // options without a null check.
        options ??= new DiagnosticOptions();

        // Every Analyze step appends to this one list and none of them reads the findings of
        // another, so the call order only affects the order before sorting.
        var findings = new List<DiagnosticFinding>();
        AnalyzeAccounts(snapshot, findings);
        AnalyzeChildAccount(snapshot, options, findings);
        AnalyzeKeeperServices(snapshot, options, findings);
        AnalyzeSystemLogs(snapshot, options, findings);
        AnalyzeSuspiciousSystemRunPersistence(snapshot, options, findings);
        AnalyzeSuspiciousStartupPersistence(snapshot, options, findings);
        AnalyzeWmiPersistence(snapshot, options, findings);
        AnalyzeRemoteManagementPersistence(snapshot, findings);
        AnalyzeFamilySafetyService(snapshot, options, findings);
        AnalyzeFamilySafetyServiceRegistry(snapshot, options, findings);
        AnalyzeFamilySafetyTasks(snapshot, findings);
        AnalyzeFamilySafetySystemFiles(snapshot, options, findings);
        AnalyzeFamilySafetyRegistry(snapshot, findings);
        AnalyzeAccessibilityBinaries(snapshot, findings);

        // Orders by severity rank, highest first (comparing right to left reverses the order),
        // then by title ignoring case. For example, a Critical finding (rank 4) sorts ahead of a
        // Warning (rank 2) whatever their titles. List.Sort is not stable, so findings with equal
        // severity and title can end up in any relative order.
        findings.Sort(static (left, right) =>
        {
            var severityComparison = GetSeverityRank(right.Severity).CompareTo(GetSeverityRank(left.Severity));
            return severityComparison == 0
                ? string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase)
                : severityComparison;
        });

        // BuildSummary runs on the already sorted list, so the headline description it picks comes
        // from the first Critical or Error finding in this order.
        return new DiagnosticReport
        {
            Snapshot = snapshot,
            Findings = findings,
            Summary = BuildSummary(findings)
        };
    }

    /// <summary>
    /// Inspects protected accessibility features that can be abused to leave the Windows login screen.
    /// </summary>
    private static void AnalyzeAccessibilityBinaries(MachineSnapshot snapshot, List<DiagnosticFinding> findings)
    {
        // Each captured binary yields at most one finding. Missing files get a Warning. Present
        // files whose version resource name does not fit the expected list get a Critical, and
        // because of the else-if a missing file's name is never checked.
        foreach (var @file in snapshot.Accessibility.Binaries)
        {
            if (!@file.Exists)
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = $"accessibility-binary-missing-{GetStableId(@file.Name)}",
                    Severity = FindingSeverity.Warning,
                    Category = FindingCategory.PcIntegrity,
                    Title = "Accessibility binary missing",
                    Summary = $"The accessibility binary {@file.Name} is missing from the system directory.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "File", Value = @file.Path }
                    ],
                    SuggestedRepairs =
                    [
                        new RepairActionDefinition
                        {
                            ActionKey = "sfc-scan",
                            Title = "Scan and repair system files",
                            Description = "Run the System File Checker to repair corrupted or missing system binaries.",
                            Target = "System",
                            CanExecuteLocally = true
                        }
                    ]
                });
            }
            else if (!IsExpectedAccessibilityOriginalFilename(@file))
            {
                // Reached only for files that exist. A blank or absent original name also lands
                // here, and the evidence then shows 'Unknown'.
                findings.Add(new DiagnosticFinding
                {
                    Id = $"accessibility-binary-tampered-{GetStableId(@file.Name)}",
                    Severity = FindingSeverity.Critical,
                    Category = FindingCategory.PcIntegrity,
                    Title = "Accessibility binary tampered",
                    Summary = $"The accessibility binary {@file.Name} appears to have been replaced (Original file name: {@file.OriginalFilename ?? "Unknown"}). This is a common technique to bypass login screen protections.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "File", Value = @file.Path },
                        new FindingEvidence { Label = "Original file name", Value = @file.OriginalFilename ?? "Unknown" }
                    ],
                    SuggestedRepairs =
                    [
                        new RepairActionDefinition
                        {
                            ActionKey = "sfc-scan",
                            Title = "Scan and repair system files",
                            Description = "Run the System File Checker to repair corrupted or tampered system binaries.",
                            Target = "System",
                            CanExecuteLocally = true
                        }
                    ]
                });
            }
        }
    }

    /// <summary>
    /// Returns true when the version resource's original file name matches the file's own name or
    /// one of the alternates listed for it. Example: utilman.exe reporting 'Utilman2.exe.mui'
    /// passes through the table lookup, while sethc.exe reporting 'cmd.exe' fails both checks and
    /// is reported as tampered.
    /// </summary>
    private static bool IsExpectedAccessibilityOriginalFilename(SystemFileIntegrityInfo file)
    {
        // A missing original name is treated as a mismatch rather than as unknown, which makes the
        // caller report the file as tampered.
        if (string.IsNullOrWhiteSpace(file.OriginalFilename))
        {
            return false;
        }

        // Trim and Path.GetFileName drop surrounding spaces and any directory part, so a value
        // that carries a path is compared by its file name only.
        var originalFilename = Path.GetFileName(file.OriginalFilename.Trim());
        if (string.Equals(originalFilename, file.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Files without an entry in the table, and names absent from their entry, fall through to
        // false.
        return ExpectedAccessibilityOriginalFileNames.TryGetValue(file.Name, out var expectedFileNames) &&
               expectedFileNames.Any(expected => string.Equals(originalFilename, expected, StringComparison.OrdinalIgnoreCase));
    }

    private static void AnalyzeAccounts(MachineSnapshot snapshot, List<DiagnosticFinding> findings)
    {
        // Takes the first local user whose name is 'Administrator' or whose SID ends in -500. Only
        // that one account is examined, even if several match.
        var builtInAdministrator = snapshot.Accounts.LocalUsers.FirstOrDefault(IsBuiltInAdministratorAccount);
        // The enabled check and the password check below are independent, so a disabled built-in
        // Administrator with a blank password still gets the password warning.
        if (builtInAdministrator is not null && builtInAdministrator.IsEnabled)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "windows-built-in-administrator-enabled",
                Severity = FindingSeverity.Critical,
                Category = FindingCategory.AccountSecurity,
                Title = "Built-in Administrator account is active",
                Summary = "The built-in Windows 'Administrator' account is enabled. For everyday Family Safety setup, it is best to keep this account inactive and use a named parent administrator account instead.",
                Evidence =
                [
                    new FindingEvidence { Label = "Account", Value = builtInAdministrator.UserName },
                    new FindingEvidence { Label = "State", Value = "Enabled" }
                ],
                SuggestedRepairs =
                [
                    new RepairActionDefinition
                    {
                        ActionKey = "disable-local-account",
                        Title = "Disable built-in Administrator",
                        Description = "Disable the built-in Administrator account. Ensure you have another active account with administrative rights before doing this.",
                        Target = builtInAdministrator.UserName,
                        CanExecuteLocally = true
                    },
                    new RepairActionDefinition
                    {
                        ActionKey = "set-local-account-password",
                        Title = "Set strong password",
                        Description = "Set a strong password for the built-in Administrator account.",
                        Target = builtInAdministrator.UserName,
                        CanExecuteLocally = true
                    }
                ]
            });
        }

        // HasBlankPassword and PasswordRequired are nullable. Comparing with == true and == false
        // means an unknown (null) value never triggers this warning, and the evidence then prints
        // 'Unknown'.
        if (builtInAdministrator is not null && (builtInAdministrator.HasBlankPassword == true || builtInAdministrator.PasswordRequired == false))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "windows-built-in-administrator-password-needs-attention",
                Severity = FindingSeverity.Warning,
                Category = FindingCategory.AccountSecurity,
                Title = "Built-in Administrator password needs attention",
                Summary = "Set a strong password for the built-in Windows 'Administrator' account, even if the account stays inactive.",
                Evidence =
                [
                    new FindingEvidence { Label = "Account", Value = builtInAdministrator.UserName },
                    new FindingEvidence { Label = "Password required", Value = builtInAdministrator.PasswordRequired?.ToString() ?? "Unknown" },
                    new FindingEvidence { Label = "Blank password accepted", Value = builtInAdministrator.HasBlankPassword?.ToString() ?? "Unknown" }
                ],
                SuggestedRepairs =
                [
                    new RepairActionDefinition
                    {
                        ActionKey = "set-local-account-password",
                        Title = "Set strong password",
                        Description = "Set a strong password for the built-in Administrator account.",
                        Target = builtInAdministrator.UserName,
                        CanExecuteLocally = true
                    }
                ]
            });
        }
    }

    private static void AnalyzeChildAccount(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        // Targets come from the configured child name, watched names and watched SIDs, widened by
        // matching local users. When none are configured no account can be checked, so only an
        // informational prompt is added.
        var watchedTargets = CreateWatchedChildTargets(snapshot, options);
        if (watchedTargets.Count == 0)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-child-account-not-selected",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.WindowsProtection,
                Title = "Child account was not selected",
                Summary = "Enter the expected child Windows username before refreshing so Keeper can verify the account cannot bypass SolleTor Keeper.",
                Evidence =
                [
                    new FindingEvidence
                    {
                        Label = "Why this matters",
                        Value = "SolleTor Keeper only works for the child account that signs in. A different or administrator account can bypass the controls."
                    }
                ]
            });

            return;
        }

        // Each target is resolved to a local account, SID first, and unresolved targets drop out
        // through OfType. DistinctBy keys on the SID, or on the user name when the SID is empty,
        // so an account reached by both a name target and a SID target is checked once.
        var resolvedChildAccounts = watchedTargets
            .Select(target => ResolveWatchedChildAccount(snapshot, target))
            .OfType<LocalUserAccount>()
            .DistinctBy(account => FirstNonEmpty(account.Sid ?? string.Empty, account.UserName))
            .ToList();

        // Targets were configured but none matched a captured local user. The evidence lists what
        // was asked for next to every captured user name so the mismatch can be spotted.
        if (resolvedChildAccounts.Count == 0)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-child-account-not-found",
                Severity = FindingSeverity.Error,
                Category = FindingCategory.AccountSecurity,
                Title = "Selected child account was not found",
                Summary = "The selected child account was not captured as a local Windows account on this machine.",
                Evidence =
                [
                    new FindingEvidence
                    {
                        Label = "Selected child account",
                        Value = string.Join(", ", watchedTargets.Select(target => FirstNonEmpty(target.UserName, target.Sid)))
                    },
                    new FindingEvidence
                    {
                        Label = "Captured local users",
                        Value = string.Join(", ", snapshot.Accounts.LocalUsers.Select(account => account.UserName))
                    }
                ]
            });

            return;
        }

        // Disabled and administrator are checked separately, so an account that is both yields two
        // findings.
        foreach (var childAccount in resolvedChildAccounts)
        {
            if (!childAccount.IsEnabled)
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = "family-safety-child-account-disabled",
                    Severity = FindingSeverity.Warning,
                    Category = FindingCategory.AccountSecurity,
                    Title = "Selected child account is disabled",
                    Summary = $"The account '{childAccount.UserName}' is disabled, so Family Safety cannot apply to that sign-in.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "Child account", Value = childAccount.UserName },
                        new FindingEvidence { Label = "SID", Value = childAccount.Sid ?? "Unavailable" }
                    ]
                });
            }

            if (childAccount.IsAdministrator)
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = "family-safety-child-account-is-admin",
                    Severity = FindingSeverity.Critical,
                    Category = FindingCategory.AccountSecurity,
                    Title = "Child account can bypass SolleTor Keeper",
                    Summary = $"The account '{childAccount.UserName}' is in the local Administrators group. Administrator rights can disable services, tasks, and browser/app controls.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "Child account", Value = childAccount.UserName },
                        new FindingEvidence { Label = "SID", Value = childAccount.Sid ?? "Unavailable" },
                        new FindingEvidence
                        {
                            Label = "Administrators group",
                            Value = string.Join(", ", snapshot.Accounts.AdministratorMembers)
                        }
                    ],
                    SuggestedRepairs =
                    [
                        new RepairActionDefinition
                        {
                            ActionKey = "remove-account-from-administrators",
                            Title = "Remove child account from Administrators",
                            Description = "Remove the child account from the local Administrators group so SolleTor Keeper controls cannot be bypassed with elevation.",
                            Target = childAccount.UserName,
                            CanExecuteLocally = true
                        }
                    ]
                });
            }
        }
    }

    private static void AnalyzeKeeperServices(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        // The monitor service name falls back from the captured name to the configured name to the
        // built-in internal name. The companion service has no configured override.
        var monitorService = snapshot.MonitorService;
        var monitorServiceName = FirstNonEmpty(
            monitorService.ServiceName,
            options.MonitorServiceName,
            ProductServiceInternalName);
        var companionService = snapshot.FamilySafety.CompanionService;
        var companionServiceName = FirstNonEmpty(companionService.ServiceName, CompanionServiceInternalName);
        // Evidence records the state of both services, but a finding is produced only when at
        // least one repair is needed. A healthy service therefore still appears in the evidence of
        // a finding raised by the other.
        var evidence = new List<FindingEvidence>();
        var repairs = new List<RepairActionDefinition>();

        if (!monitorService.IsInstalled)
        {
            evidence.Add(new FindingEvidence
            {
                Label = ProductServiceDisplayName,
                Value = "Not installed"
            });
            repairs.Add(new RepairActionDefinition
            {
                ActionKey = "install-monitor-service",
                Title = $"Install {ProductServiceDisplayName}",
                Description = $"Install and start {ProductServiceDisplayName}.",
                Target = monitorServiceName,
                CanExecuteLocally = true
            });
        }
        else
        {
            evidence.Add(new FindingEvidence
            {
                Label = ProductServiceDisplayName,
                Value = BuildKeeperServiceEvidenceValue(monitorService, includeStartup: true)
            });

            // Only the monitor service's startup mode is checked, using the same Automatic, Auto
            // or Auto Start test as the Family Safety service. A null mode also counts as wrong.
            if (!IsExpectedFamilySafetyServiceStartMode(monitorService.StartMode))
            {
                repairs.Add(new RepairActionDefinition
                {
                    ActionKey = "set-monitor-service-automatic",
                    Title = $"Turn on {ProductServiceDisplayName} startup",
                    Description = $"Set {ProductServiceDisplayName} to automatic startup.",
                    Target = monitorServiceName,
                    CanExecuteLocally = true
                });
            }

            // Status is compared with 'Running' ignoring case. Null or any other state asks for a
            // start.
            if (!string.Equals(monitorService.Status, "Running", StringComparison.OrdinalIgnoreCase))
            {
                repairs.Add(new RepairActionDefinition
                {
                    ActionKey = "start-monitor-service",
                    Title = $"Start {ProductServiceDisplayName}",
                    Description = $"Start {ProductServiceDisplayName}.",
                    Target = monitorServiceName,
                    CanExecuteLocally = true
                });
            }
        }

        if (!companionService.IsInstalled)
        {
            evidence.Add(new FindingEvidence
            {
                Label = CompanionServiceDisplayName,
                Value = "Not installed"
            });
            repairs.Add(new RepairActionDefinition
            {
                ActionKey = "install-companion-service",
                Title = $"Install {CompanionServiceDisplayName}",
                Description = $"Install and start {CompanionServiceDisplayName} to protect SolleTor Keeper safeguards.",
                Target = companionServiceName,
                CanExecuteLocally = true
            });
        }
        else
        {
            // For the companion only the status is shown and checked. Its startup mode is neither
            // reported nor repaired.
            evidence.Add(new FindingEvidence
            {
                Label = CompanionServiceDisplayName,
                Value = BuildKeeperServiceEvidenceValue(companionService, includeStartup: false)
            });

            if (!string.Equals(companionService.Status, "Running", StringComparison.OrdinalIgnoreCase))
            {
                repairs.Add(new RepairActionDefinition
                {
                    ActionKey = "start-companion-service",
                    Title = $"Start {CompanionServiceDisplayName}",
                    Description = $"Start {CompanionServiceDisplayName}.",
                    Target = companionServiceName,
                    CanExecuteLocally = true
                });
            }
        }

        // No repairs means both services are installed and running and the monitor starts
        // automatically, so nothing is reported.
        if (repairs.Count == 0)
        {
            return;
        }

        findings.Add(new DiagnosticFinding
        {
            Id = "solletor-keeper-services-not-ready",
            Severity = FindingSeverity.Warning,
            Category = FindingCategory.ParentalControls,
            Title = "SolleTor Keeper services are not ready",
            Summary = "SolleTor Keeper uses background services to enforce PC rules, restore safety settings, and keep selected child accounts protected.",
            Evidence = evidence,
            SuggestedRepairs = repairs
        });
    }

    /// <summary>
    /// Builds evidence text like 'Running; startup: Auto' for the monitor, or just 'Running' for
    /// the companion, printing 'Unknown' for any null part.
    /// </summary>
    private static string BuildKeeperServiceEvidenceValue(ServiceSnapshot service, bool includeStartup)
    {
        var status = service.Status ?? "Unknown";
        return includeStartup ? $"{status}; startup: {service.StartMode ?? "Unknown"}" : status;
    }

    private static void AnalyzeSystemLogs(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        // Each log that could not be read gets its own finding. Only a failure on the Security log
        // is a Warning; failures on other logs stay informational.
        foreach (var readError in snapshot.SystemLogs.ReadErrors)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = $"system-log-read-failed-{GetStableId(readError.LogName)}",
                Severity = string.Equals(readError.LogName, "Security", StringComparison.OrdinalIgnoreCase)
                    ? FindingSeverity.Warning
                    : FindingSeverity.Information,
                Category = FindingCategory.PcIntegrity,
                Title = "Windows event log could not be reviewed",
                Summary = $"The {readError.LogName} event log could not be read. Run SolleTor Keeper as an administrator to include protected audit evidence.",
                Evidence =
                [
                    new FindingEvidence { Label = "Log", Value = readError.LogName },
                    new FindingEvidence { Label = "Read error", Value = readError.Message }
                ]
            });
        }

        // At most five cleared-log events are reported, taken in snapshot order. Each Id is built
        // from the log name and the event's UTC time, so repeated clears get distinct Ids.
        foreach (var systemEvent in snapshot.SystemLogs.Events.Where(IsEventLogCleared).Take(5))
        {
            findings.Add(CreateEventFinding(
                systemEvent,
                $"system-log-cleared-{GetStableId(systemEvent.LogName)}-{GetEventTimeId(systemEvent)}",
                FindingSeverity.Critical,
                "Windows audit history was cleared",
                "A Windows event log was cleared recently. Clearing audit history can hide changes to accounts, services, or Family Safety components."));
        }

        // IsAdministratorGroupChange also accepts removal IDs, but pairing it with
        // IsAdministratorGroupAddEvent keeps only additions to a group naming Administrators. Up
        // to ten are reported.
        foreach (var systemEvent in snapshot.SystemLogs.Events
                     .Where(systemEvent => IsAdministratorGroupChange(systemEvent) && IsAdministratorGroupAddEvent(systemEvent))
                     .Take(10))
        {
            findings.Add(CreateAdministratorGroupChangeFinding(snapshot, options, systemEvent));
        }

        // Severity of the special-privilege findings depends on whether the account named by
        // ExpectedChildUserName alone is currently an administrator; watched names and SIDs are
        // not consulted here. A blank expected name matches nobody, which leaves this false.
        var childIsAdministrator = snapshot.Accounts.LocalUsers.FirstOrDefault(account =>
            MatchesOptionalUserName(account.UserName, options.ExpectedChildUserName))?.IsAdministrator == true;

        // Special-privilege events are kept when the actor or target user name matches a
        // configured child name, or a local account with a watched SID.
        foreach (var systemEvent in snapshot.SystemLogs.Events
                     .Where(systemEvent => IsSpecialPrivilegeEventForChild(snapshot, systemEvent, options))
                     .Take(10))
        {
            findings.Add(CreateEventFinding(
                systemEvent,
                $"child-special-privileges-{GetEventTimeId(systemEvent)}",
                childIsAdministrator ? FindingSeverity.Critical : FindingSeverity.Warning,
                "Child account received administrator privileges",
                "Windows recorded a logon with special privileges for the child account. This usually means the account is administrator-equivalent."));
        }

        // Process-creation events by the child are kept only when the process file name is one of
        // the tools in IsAdministrativeProcessName. The Id includes the process name, so different
        // tools launched in the same second stay distinct.
        foreach (var systemEvent in snapshot.SystemLogs.Events
                     .Where(systemEvent => IsRiskyElevatedProcessEvent(snapshot, systemEvent, options))
                     .Take(10))
        {
            findings.Add(CreateEventFinding(
                systemEvent,
                $"child-admin-tool-process-{GetStableId(systemEvent.ProcessName)}-{GetEventTimeId(systemEvent)}",
                FindingSeverity.Warning,
                "Child account launched an administration tool",
                "Windows recorded the child account launching a tool commonly used to change services, tasks, registry settings, or local accounts."));
        }

        // Account creation and change events go through their own filter and are summarised,
        // rather than reported as one finding per event.
        AnalyzeAccountControlEvents(snapshot, options, findings);

        foreach (var systemEvent in snapshot.SystemLogs.Events.Where(IsAuditPolicyChangeEvent).Take(5))
        {
            findings.Add(CreateEventFinding(
                systemEvent,
                $"audit-policy-changed-{GetEventTimeId(systemEvent)}",
                FindingSeverity.Warning,
                "Windows audit policy changed",
                "Windows recorded a recent audit policy change. Reduced auditing can hide account, service, or administrator-rights changes."));
        }

        // Service install and start-mode events are gathered into a single finding. Keeper's own
        // service events are dropped first so that Keeper's installs and restarts do not raise it.
        // At most fifteen events are taken.
        var serviceEvents = snapshot.SystemLogs.Events
            .Where(IsServiceInstallOrChangeEvent)
            .Where(systemEvent => !IsSolleTorOperationalServiceEvent(systemEvent))
            .Take(15)
            .ToList();
        if (serviceEvents.Count > 0)
        {
            // Any captured change to a service whose name contains 'Wpc' or 'Family', other than
            // Keeper's, raises the whole finding to Critical.
            var familySafetyChanged = serviceEvents.Any(e => IsFamilySafetyService(e.ServiceName));
            var severity = familySafetyChanged ? FindingSeverity.Critical : FindingSeverity.Warning;
            // Each event becomes one evidence line. ID 7040 is labelled a start-mode change and
            // every other kept ID an installation, with 'System' shown when no actor was recorded.
            var evidence = serviceEvents.Select(e => new FindingEvidence
            {
                Label = FirstNonEmpty(e.ServiceName, "Unknown Service"),
                Value = $"[{e.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"}] {(e.EventId == 7040 ? "Start mode changed" : "Service installed")} by {FirstNonEmpty(e.ActorUserName, "System")}"
            }).ToList();

            // The Id uses the time of the first kept event, so it changes whenever a different
            // event leads the list.
            findings.Add(new DiagnosticFinding
            {
                Id = $"system-services-changed-{GetEventTimeId(serviceEvents[0])}",
                Severity = severity,
                Category = FindingCategory.PcIntegrity,
                Title = "System services were changed recently",
                Summary = familySafetyChanged
                    ? "There were system services changes including Microsoft Family Safety. Confirm this was an authorized maintenance action."
                    : "There were system services changes. Services can run with administrator-level privileges.",
                Evidence = evidence
            });
        }

        // These two checks run after all the other log checks. They add findings on their own and
        // read only the snapshot and options.
        AnalyzeSuspiciousAutomationEvents(snapshot, options, findings);
        AnalyzeChildAdminPersistenceCorrelation(snapshot, options, findings);
    }

    private static void AnalyzeAccountControlEvents(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        // The events are filtered in steps. Keep account-control IDs. Keep those done by the child
        // or touching an account that exists locally. Drop routine changes made by someone else to
        // an enabled standard child account. Then keep the ten newest. Events with no time sort
        // last, because null orders lowest.
        var accountEvents = snapshot.SystemLogs.Events
            .Where(IsAccountControlChangeEvent)
            .Where(systemEvent => IsRelevantAccountControlEvent(snapshot, systemEvent, options))
            .Where(systemEvent => !IsBenignManagedChildAccountSetupEvent(snapshot, systemEvent, options))
            .OrderByDescending(systemEvent => systemEvent.CreatedUtc)
            .Take(10)
            .ToList();

        if (accountEvents.Count == 0)
        {
            return;
        }

        // Events whose actor is the watched child go into one finding. The rest are judged
        // separately below, so no event appears in both findings.
        var childControlledEvents = accountEvents
            .Where(systemEvent => MatchesConfiguredChildName(snapshot, systemEvent.ActorUserName, options))
            .ToList();

        if (childControlledEvents.Count > 0)
        {
            findings.Add(CreateAccountControlSummaryFinding(
                snapshot,
                options,
                childControlledEvents,
                "child-account-control-changed",
                FindingSeverity.Warning,
                "Child account changed Windows account settings",
                "Windows recorded the watched child account creating or changing local account settings. This can indicate an attempt to create a separate sign-in or bypass managed-account controls."));
        }

        // Among the events not done by the child, only those that change an administrator account
        // or target an account other than a watched child are reported.
        var controlledEvents = accountEvents.Except(childControlledEvents).ToList();
        var suspiciousControlledEvents = controlledEvents
            .Where(systemEvent => IsRiskyAccountControlEvent(snapshot, systemEvent, options))
            .ToList();

        if (suspiciousControlledEvents.Count > 0)
        {
            findings.Add(CreateAccountControlSummaryFinding(
                snapshot,
                options,
                suspiciousControlledEvents,
                "account-control-changed-risk",
                FindingSeverity.Warning,
                "Windows account was created or changed",
                "Windows recorded local account creation or account setting changes for accounts that are not currently managed as standard child accounts. A separate account can bypass Family Safety if it is not managed."));
        }
    }

    /// <summary>
    /// An event is relevant when the child performed it, or when the account it changed can be
    /// found among the captured local users. Changes to accounts that are not captured locally, and
    /// that the child did not make, are ignored.
    /// </summary>
    private static bool IsRelevantAccountControlEvent(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent,
        DiagnosticOptions options)
    {
        if (MatchesConfiguredChildName(snapshot, systemEvent.ActorUserName, options))
        {
            return true;
        }

        return AccountControlEventHasLocalPresence(snapshot, systemEvent);
    }

    private static bool AccountControlEventHasLocalPresence(MachineSnapshot snapshot, SystemEventInfo systemEvent)
    {
        return ResolveChangedLocalAccount(snapshot, systemEvent) is not null;
    }

    /// <summary>
    /// Returns true only for events that target a watched child, were performed by someone else,
    /// and leave the account either uncaptured or enabled without administrator rights. Example: a
    /// parent enabling the child's standard account is benign, but the same change when the child
    /// is an administrator is not.
    /// </summary>
    private static bool IsBenignManagedChildAccountSetupEvent(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent,
        DiagnosticOptions options)
    {
        if (!IsConfiguredChildEventTarget(snapshot, systemEvent, options))
        {
            return false;
        }

        if (MatchesConfiguredChildName(snapshot, systemEvent.ActorUserName, options))
        {
            return false;
        }

        var changedAccount = ResolveChangedLocalAccount(snapshot, systemEvent);
        return changedAccount is null || (changedAccount.IsEnabled && !changedAccount.IsAdministrator);
    }
    /// <summary>
    /// An event is risky when the changed local account is an administrator, or when its target is
    /// not a watched child at all. A non-admin change to the child's own account by another user is
    /// therefore not risky.
    /// </summary>
    private static bool IsRiskyAccountControlEvent(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent,
        DiagnosticOptions options)
    {
        var changedAccount = ResolveChangedLocalAccount(snapshot, systemEvent);
        if (changedAccount?.IsAdministrator == true)
        {
            return true;
        }

        return !IsConfiguredChildEventTarget(snapshot, systemEvent, options);
    }

    private static DiagnosticFinding CreateAccountControlSummaryFinding(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        IReadOnlyList<SystemEventInfo> accountEvents,
        string idPrefix,
        FindingSeverity severity,
        string title,
        string summary)
    {
        // Callers pass events newest first, so the Id carries the newest event's time. Evidence
        // lists up to five events. Each line names the changed account, the actor and whether the
        // target is a managed child, and adds ', administrator' when the changed local account is
        // one.
        var firstEvent = accountEvents[0];
        var evidence = accountEvents
            .Take(5)
            .Select(systemEvent => new FindingEvidence
            {
                Label = $"Event {systemEvent.EventId}",
                Value = $"{systemEvent.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"}: {FirstNonEmpty(ResolveChangedAccount(snapshot, systemEvent), "Unknown")} changed by {FirstNonEmpty(systemEvent.ActorUserName, "Unknown")} ({(IsConfiguredChildEventTarget(snapshot, systemEvent, options) ? "managed child" : "unmanaged/local")}{(ResolveChangedLocalAccount(snapshot, systemEvent)?.IsAdministrator == true ? ", administrator" : string.Empty)})"
            })
            .ToList();

        // When more events exist than were listed, one extra line counts the rest. For eight
        // events the finding shows five lines plus '3 more account control event(s)'.
        if (accountEvents.Count > evidence.Count)
        {
            evidence.Add(new FindingEvidence
            {
                Label = "Additional events",
                Value = $"{accountEvents.Count - evidence.Count} more account control event(s) were captured in this review window."
            });
        }

        return new DiagnosticFinding
        {
            Id = $"{idPrefix}-{GetEventTimeId(firstEvent)}",
            Severity = severity,
            Category = FindingCategory.PcIntegrity,
            Title = title,
            Summary = summary,
            Evidence = evidence
        };
    }

    private static void AnalyzeSuspiciousAutomationEvents(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        // Task Scheduler, PowerShell and process-creation events count only when their joined text
        // carries an administrator-grant pattern, generic or naming a watched child. The ten
        // newest are reported as Critical.
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        foreach (var systemEvent in snapshot.SystemLogs.Events
                     .Where(systemEvent =>
                         (IsTaskSchedulerEvent(systemEvent) ||
                          IsPowerShellEvent(systemEvent) ||
                          systemEvent.EventId == 4688) &&
                         ContainsActionableAutomationSignal(systemEvent, childTargets))
                     .OrderByDescending(systemEvent => systemEvent.CreatedUtc)
                     .Take(10))
        {
            // The kind label ('task', 'PowerShell' or 'process') appears in both the title and the
            // Id. For example, a PowerShell event gives an Id starting
            // 'automation-admin-grant-powershell-' followed by the event's UTC time stamp.
            findings.Add(CreateEventFinding(
                systemEvent,
                $"automation-admin-grant-{GetStableId(GetPersistenceEvidenceKind(systemEvent))}-{GetEventTimeId(systemEvent)}",
                FindingSeverity.Critical,
                $"{GetPersistenceEvidenceKind(systemEvent)} activity can grant administrator access",
                "Windows recorded automation or command execution that appears able to change local administrator membership. Review and remove the related task, script, or startup hook if it was not installed by the parent."));
        }
    }

    private static void AnalyzeChildAdminPersistenceCorrelation(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        // Without watched targets there is no child to correlate against, so the whole check is
        // skipped.
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        if (childTargets.Count == 0)
        {
            return;
        }

        // Picks up to five of the newest additions to an administrator group whose target is a
        // watched child and whose actor is one of the SYSTEM spellings accepted by RunsAsSystem.
        var administratorAdds = snapshot.SystemLogs.Events
            .Where(systemEvent =>
                IsAdministratorGroupAddEvent(systemEvent) &&
                IsConfiguredChildEventTarget(snapshot, systemEvent, options) &&
                RunsAsSystem(systemEvent.ActorUserName))
            .OrderByDescending(systemEvent => systemEvent.CreatedUtc)
            .Take(5)
            .ToList();

        foreach (var administratorAdd in administratorAdds)
        {
            // Each addition is paired with Task Scheduler, PowerShell, service and high-value
            // process events within ten minutes on either side of it.
            var nearbyPersistenceEvents = FindNearbyPersistenceEvents(snapshot, administratorAdd, childTargets)
                .ToList();

            var evidence = new List<FindingEvidence>
            {
                new()
                {
                    Label = "Administrator change",
                    Value = $"{FirstNonEmpty(ResolveChangedAccount(snapshot, administratorAdd), administratorAdd.TargetUserName, administratorAdd.MemberSid, "Watched child")} was added to Administrators"
                },
                new()
                {
                    Label = "Changed by",
                    Value = FirstNonEmpty(administratorAdd.ActorUserName, "Unknown")
                },
                new()
                {
                    Label = "Time",
                    Value = administratorAdd.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"
                }
            };

            // With no nearby events, a single line says so. Otherwise up to eight are listed,
            // high-value ones first and then by closeness in time.
            if (nearbyPersistenceEvents.Count == 0)
            {
                evidence.Add(new FindingEvidence
                {
                    Label = "Nearby automation",
                    Value = "No Task Scheduler, PowerShell, service, or process event was captured within 10 minutes. Enable process command-line auditing if this keeps happening."
                });
            }
            else
            {
                evidence.AddRange(nearbyPersistenceEvents
                    .Take(8)
                    .Select(CreateNearbyPersistenceEvidence));
            }

            findings.Add(new DiagnosticFinding
            {
                Id = $"child-admin-system-correlation-{GetEventTimeId(administratorAdd)}",
                Severity = FindingSeverity.Critical,
                Category = FindingCategory.PcIntegrity,
                Title = "Child account was re-elevated by SYSTEM",
                Summary = "Windows recorded SYSTEM adding the watched child account to Administrators. Review the nearby automation evidence to identify the task, service, PowerShell command, or startup hook that performed it.",
                Evidence = evidence
            });
        }
    }

    private static IEnumerable<SystemEventInfo> FindNearbyPersistenceEvents(
        MachineSnapshot snapshot,
        SystemEventInfo anchorEvent,
        IReadOnlyCollection<WatchedChildTarget> childTargets)
    {
        // An anchor without a time cannot define a window, so nothing is returned.
        if (anchorEvent.CreatedUtc is null)
        {
            return [];
        }

        var anchorTime = anchorEvent.CreatedUtc.Value;
        // The window is ten minutes before or after the anchor. The anchor itself is excluded by
        // reference, and so are Keeper's own service events. High-value events sort first (true
        // sorts above false when descending), then the closest in seconds. So an event two minutes
        // away that runs net.exe outranks a plain service start ten seconds away. The query is
        // lazy and runs when the caller calls ToList.
        return snapshot.SystemLogs.Events
            .Where(candidate =>
                !ReferenceEquals(candidate, anchorEvent) &&
                candidate.CreatedUtc is not null &&
                Math.Abs((candidate.CreatedUtc.Value - anchorTime).TotalMinutes) <= 10 &&
                !IsSolleTorOperationalServiceEvent(candidate) &&
                IsPersistenceEvidenceEvent(candidate, childTargets))
            .OrderByDescending(candidate => IsHighValuePersistenceEvidence(candidate, childTargets))
            .ThenBy(candidate => Math.Abs((candidate.CreatedUtc!.Value - anchorTime).TotalSeconds));
    }

    /// <summary>
    /// Evidence detail prefers the service name, then the command line, process name and target
    /// user, and finally the message cut to 240 characters. The label reads 'Nearby task', 'Nearby
    /// PowerShell' and so on.
    /// </summary>
    private static FindingEvidence CreateNearbyPersistenceEvidence(SystemEventInfo systemEvent)
    {
        var kind = GetPersistenceEvidenceKind(systemEvent);
        var detail = FirstNonEmpty(
            systemEvent.ServiceName,
            systemEvent.ProcessCommandLine,
            systemEvent.ProcessName,
            systemEvent.TargetUserName,
            TruncateForFinding(systemEvent.Message, 240),
            "No details available");

        return new FindingEvidence
        {
            Label = $"Nearby {kind}",
            Value = $"[{systemEvent.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"}] Event {systemEvent.EventId}: {detail}"
        };
    }

    /// <summary>
    /// Task Scheduler, PowerShell and service events always count as persistence evidence.
    /// Process-creation events count only when their text looks high-value, which keeps ordinary
    /// process launches out of the correlation.
    /// </summary>
    private static bool IsPersistenceEvidenceEvent(
        SystemEventInfo systemEvent,
        IReadOnlyCollection<WatchedChildTarget> childTargets)
    {
        return IsTaskSchedulerEvent(systemEvent) ||
               IsPowerShellEvent(systemEvent) ||
               IsServiceInstallOrChangeEvent(systemEvent) ||
               IsServiceStartEvent(systemEvent) ||
               (systemEvent.EventId == 4688 && IsHighValuePersistenceEvidence(systemEvent, childTargets));
    }

    private static bool IsHighValuePersistenceEvidence(SystemEventInfo systemEvent, IReadOnlyCollection<WatchedChildTarget> childTargets)
    {
        // The service, process, command-line and message fields are joined with spaces and
        // normalized before matching. string.Join writes null fields as empty strings.
        var searchable = NormalizeCommandLineForInspection(string.Join(
            " ",
            systemEvent.ServiceName,
            systemEvent.ProcessName,
            systemEvent.ProcessCommandLine,
            systemEvent.Message));

        // High value means an administrator-grant pattern, or a mention of a shell, script host,
        // net, schtasks, or the phrases 'service installed' or 'task scheduler'. ContainsAny
        // ignores case, so these match the lowercase text as well.
        return ContainsWatchedChildPrivilegeGrantPattern(searchable, childTargets) ||
               ContainsPrivilegeGrantPattern(searchable) ||
               ContainsAny(searchable,
                   "powershell",
                   "pwsh",
                   "cmd.exe",
                   "net.exe",
                   "net1.exe",
                   "schtasks",
                   "wscript",
                   "cscript",
                   "mshta",
                   "service installed",
                   "task scheduler");
    }

    /// <summary>
    /// Narrower than IsHighValuePersistenceEvidence: only administrator-grant patterns count, so
    /// merely launching a shell does not raise an automation finding.
    /// </summary>
    private static bool ContainsActionableAutomationSignal(
        SystemEventInfo systemEvent,
        IReadOnlyCollection<WatchedChildTarget> childTargets)
    {
        var searchable = NormalizeCommandLineForInspection(string.Join(
            " ",
            systemEvent.ServiceName,
            systemEvent.ProcessName,
            systemEvent.ProcessCommandLine,
            systemEvent.Message));
        return ContainsWatchedChildPrivilegeGrantPattern(searchable, childTargets) ||
               ContainsPrivilegeGrantPattern(searchable);
    }

    /// <summary>
    /// The checks run in this order, so an event that is both a Task Scheduler event and a
    /// PowerShell event is called 'task'. Anything not matched is called 'process'.
    /// </summary>
    private static string GetPersistenceEvidenceKind(SystemEventInfo systemEvent)
    {
        if (IsTaskSchedulerEvent(systemEvent))
        {
            return "task";
        }

        if (IsPowerShellEvent(systemEvent))
        {
            return "PowerShell";
        }

        if (IsServiceInstallOrChangeEvent(systemEvent))
        {
            return "service";
        }

        if (IsServiceStartEvent(systemEvent))
        {
            return "service";
        }

        return "process";
    }

    /// <summary>
    /// Up to 25 captured surfaces are reported, one finding each. Severity is chosen from the risk
    /// reason and two flags.
    /// </summary>
    private static void AnalyzePrivilegeEscalationSurfaces(
        MachineSnapshot snapshot,
        List<DiagnosticFinding> findings)
    {
        foreach (var surface in snapshot.PrivilegeEscalation.Surfaces.Take(25))
        {
            // The risk reason is checked first: one containing 'suspicious' is Critical.
            // Otherwise, running elevated and being writable by standard users together is
            // Critical, either one alone is Warning, and neither is Information. Example:
            // RunsElevated true and writable false gives a Warning titled 'Administrator-level
            // startup path is writable'.
            var suspiciousCommand = surface.RiskReason.Contains("suspicious", StringComparison.OrdinalIgnoreCase);
            var severity = suspiciousCommand
                ? FindingSeverity.Critical
                : surface.RunsElevated && surface.IsWritableByStandardUsers
                    ? FindingSeverity.Critical
                    : surface.RunsElevated || surface.IsWritableByStandardUsers
                        ? FindingSeverity.Warning
                        : FindingSeverity.Information;

            findings.Add(new DiagnosticFinding
            {
                Id = $"privilege-escalation-surface-{GetStableId(surface.SurfaceType)}-{GetStableId(surface.Name)}",
                Severity = severity,
                Category = FindingCategory.PcIntegrity,
                Title = suspiciousCommand
                    ? "Suspicious elevated command detected"
                    : surface.RunsElevated
                        ? "Administrator-level startup path is writable"
                        : "Machine-wide startup path is writable",
                Summary = suspiciousCommand
                    ? "A service or scheduled task is running with administrator-level rights and its command line contains suspicious instructions."
                    : surface.RunsElevated
                        ? "A service or scheduled task can run with administrator-level rights, but its command path can be influenced by a standard user."
                        : "A machine-wide startup entry is writable by a standard user. This can run unwanted code when another user signs in.",
                Evidence =
                [
                    new FindingEvidence { Label = "Surface", Value = surface.SurfaceType },
                    new FindingEvidence { Label = "Name", Value = surface.Name },
                    new FindingEvidence { Label = "Runs as", Value = string.IsNullOrWhiteSpace(surface.RunAsUser) ? "Unknown" : surface.RunAsUser },
                    new FindingEvidence { Label = "Command", Value = string.IsNullOrWhiteSpace(surface.CommandLine) ? "Unavailable" : surface.CommandLine },
                    new FindingEvidence { Label = "Writable by", Value = string.IsNullOrWhiteSpace(surface.WritableBy) ? "Not detected" : surface.WritableBy },
                    new FindingEvidence { Label = "Reason", Value = surface.RiskReason }
                ]
            });
        }
    }

    private static void AnalyzeSuspiciousSystemRunPersistence(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        // Scheduled tasks and service starts are both limited to entries that run as SYSTEM and
        // are enabled (tasks) or automatic or running (services). Both use the same command
        // classifier and are capped at fifteen findings each.
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        var taskFindingCount = 0;
        foreach (var task in snapshot.Persistence.ScheduledTasks
                     .Where(task => task.IsEnabled && RunsAsSystem(task.RunAsUser)))
        {
            // Two named SMB1 cleanup tasks are skipped before classification, as are other tasks
            // under the SMB folder that run the system DisableUnusedSMB1 script.
            if (IsKnownWindowsMaintenanceTask(task))
            {
                continue;
            }

            // The classifier's first matching rule sets the severity and reason. If no rule
            // matches, a hidden task that triggers at startup or logon through a shell or script
            // host is still flagged as a Warning.
            var commandClassification = ClassifySuspiciousSystemCommand(task.CommandLine, childTargets);
            if (!commandClassification.Suspicious &&
                IsHiddenStartupOrLogonShellTask(task))
            {
                commandClassification = (
                    true,
                    FindingSeverity.Warning,
                    "Hidden SYSTEM task triggers at startup or logon and uses a shell or script host.");
            }

            if (!commandClassification.Suspicious)
            {
                continue;
            }

            findings.Add(new DiagnosticFinding
            {
                Id = $"suspicious-system-scheduled-task-{GetStableId(FirstNonEmpty(task.Path, task.Name, task.CommandLine))}",
                Severity = commandClassification.Severity,
                Category = FindingCategory.PcIntegrity,
                Title = "Suspicious SYSTEM scheduled task",
                Summary = "This scheduled task runs as SYSTEM and launches from a user-controlled location or uses a command pattern commonly used to regain administrator access.",
                Evidence =
                [
                    new FindingEvidence { Label = "Task", Value = FirstNonEmpty(task.Path, task.Name, "Unknown") },
                    new FindingEvidence { Label = "Runs as", Value = task.RunAsUser },
                    new FindingEvidence { Label = "State", Value = task.State },
                    new FindingEvidence { Label = "Hidden", Value = task.IsHidden ? "Yes" : "No" },
                    new FindingEvidence { Label = "Triggers", Value = task.Triggers.Count == 0 ? "Unavailable" : string.Join(", ", task.Triggers) },
                    new FindingEvidence { Label = "Command", Value = string.IsNullOrWhiteSpace(task.CommandLine) ? "Unavailable" : task.CommandLine },
                    new FindingEvidence { Label = "Why flagged", Value = commandClassification.Reason }
                ]
            });

            // The task cap uses break so that the service loop still runs. The service cap below
            // uses return because nothing follows it.
            taskFindingCount++;
            if (taskFindingCount >= 15)
            {
                break;
            }
        }

        var serviceFindingCount = 0;
        foreach (var systemStart in snapshot.Persistence.SystemStarts
                     .Where(start => RunsAsSystem(start.RunAsUser) && IsAutoOrRunningSystemStart(start)))
        {
            // Keeper's own services are skipped only when both the name or display name and the
            // command line match the same Keeper service.
            if (IsManagedSolleTorKeeperSystemStart(systemStart))
            {
                continue;
            }

            // Service starts rely on the classifier alone; unlike tasks, they have no hidden
            // startup or logon fallback.
            var commandClassification = ClassifySuspiciousSystemCommand(systemStart.CommandLine, childTargets);
            if (!commandClassification.Suspicious)
            {
                continue;
            }

            findings.Add(new DiagnosticFinding
            {
                Id = $"suspicious-system-service-start-{GetStableId(FirstNonEmpty(systemStart.Name, systemStart.DisplayName, systemStart.CommandLine))}",
                Severity = commandClassification.Severity,
                Category = FindingCategory.PcIntegrity,
                Title = "Suspicious SYSTEM service start",
                Summary = "This service runs as SYSTEM and starts from a user-controlled location or uses a command pattern commonly used to restore administrator access.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service", Value = FirstNonEmpty(systemStart.Name, systemStart.DisplayName, "Unknown") },
                    new FindingEvidence { Label = "Display name", Value = FirstNonEmpty(systemStart.DisplayName, systemStart.Name, "Unknown") },
                    new FindingEvidence { Label = "Runs as", Value = systemStart.RunAsUser },
                    new FindingEvidence { Label = "Startup mode", Value = string.IsNullOrWhiteSpace(systemStart.StartMode) ? "Unknown" : systemStart.StartMode },
                    new FindingEvidence { Label = "State", Value = string.IsNullOrWhiteSpace(systemStart.State) ? "Unknown" : systemStart.State },
                    new FindingEvidence { Label = "Command", Value = string.IsNullOrWhiteSpace(systemStart.CommandLine) ? "Unavailable" : systemStart.CommandLine },
                    new FindingEvidence { Label = "Why flagged", Value = commandClassification.Reason }
                ]
            });

            serviceFindingCount++;
            if (serviceFindingCount >= 15)
            {
                return;
            }
        }
    }

    private static void AnalyzeSuspiciousStartupPersistence(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        var findingCount = 0;
        foreach (var entry in snapshot.Persistence.StartupEntries)
        {
            // Command and source are normalized the same way, so the substring checks below
            // compare lowercase text that uses only backslashes.
            var normalizedCommand = NormalizeCommandLineForInspection(entry.CommandLine);
            var normalizedSource = NormalizeCommandLineForInspection(entry.Source);
            // A source is machine-wide when it mentions the local machine hive or the common
            // startup folder. It belongs to a watched child when the source text contains the
            // child's name or SID.
            var isMachineOrWatchedChildSource = IsMachineWideStartupSource(normalizedSource) ||
                                                SourceMatchesWatchedChild(normalizedSource, childTargets);
            // A grant pattern in the command is flagged from any startup source, at Critical. A
            // hidden, encoded or download-style shell command is flagged at Warning, and only for
            // machine-wide or watched-child sources.
            var hasPrivilegeGrantPattern = ContainsWatchedChildPrivilegeGrantPattern(normalizedCommand, childTargets) ||
                                           ContainsPrivilegeGrantPattern(normalizedCommand);
            var hasScriptPattern = UsesShellOrScriptHost(normalizedCommand) &&
                                   ContainsSuspiciousScriptPattern(normalizedCommand) &&
                                   isMachineOrWatchedChildSource;

            if (!hasPrivilegeGrantPattern && !hasScriptPattern)
            {
                continue;
            }

            findings.Add(new DiagnosticFinding
            {
                Id = $"suspicious-startup-entry-{GetStableId(entry.Source)}-{GetStableId(entry.Name)}",
                Severity = hasPrivilegeGrantPattern ? FindingSeverity.Critical : FindingSeverity.Warning,
                Category = FindingCategory.PcIntegrity,
                Title = "Suspicious startup entry",
                Summary = hasPrivilegeGrantPattern
                    ? "A startup entry appears able to create users, enable Administrator, or change local administrator membership."
                    : "A startup entry for a machine-wide or watched child account location launches a hidden or bypass-style shell command.",
                Evidence =
                [
                    new FindingEvidence { Label = "Entry", Value = FirstNonEmpty(entry.Name, "Unknown") },
                    new FindingEvidence { Label = "Source", Value = FirstNonEmpty(entry.Source, "Unknown") },
                    new FindingEvidence { Label = "Command", Value = FirstNonEmpty(entry.CommandLine, "Unavailable") },
                    new FindingEvidence { Label = "Why flagged", Value = hasPrivilegeGrantPattern ? "Startup command uses a local-account or administrator-group command pattern." : "Startup command uses hidden, encoded, downloaded, or execution-policy-bypass script execution." }
                ]
            });

            // At most fifteen startup findings are produced, and later entries are not inspected.
            findingCount++;
            if (findingCount >= 15)
            {
                return;
            }
        }
    }

    private static void AnalyzeWmiPersistence(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        var findingCount = 0;
        // Candidates are WMI consumers that run a shell, a script or a grant command. Any entry
        // whose text has a grant pattern, or a runnable file in a user-controlled folder, is also
        // a candidate.
        foreach (var entry in snapshot.Persistence.WmiPersistence
                     .Where(entry => IsExecutableWmiConsumer(entry) || ContainsActionableWmiSignal(entry, childTargets)))
        {
            // The joined surface type, name, command, query and details are classified like a
            // SYSTEM command. A consumer that only launches a shell, with no suspicious pattern
            // and no actionable signal, is skipped here.
            var searchText = BuildWmiSearchText(entry);
            var commandClassification = ClassifySuspiciousSystemCommand(searchText, childTargets);
            if (!commandClassification.Suspicious && !ContainsActionableWmiSignal(entry, childTargets))
            {
                continue;
            }

            // Severity is the classifier's when it flagged the entry. Entries kept only by the
            // actionable signal get a Warning.
            findings.Add(new DiagnosticFinding
            {
                Id = $"wmi-persistence-{GetStableId(entry.SurfaceType)}-{GetStableId(FirstNonEmpty(entry.Name, searchText, "unknown"))}",
                Severity = commandClassification.Suspicious ? commandClassification.Severity : FindingSeverity.Warning,
                Category = FindingCategory.PcIntegrity,
                Title = "WMI startup hook should be reviewed",
                Summary = "A WMI event subscription can run commands without a visible startup entry or scheduled task. Review this hook and remove it if it is not expected.",
                Evidence =
                [
                    new FindingEvidence { Label = "Surface", Value = FirstNonEmpty(entry.SurfaceType, "WMI") },
                    new FindingEvidence { Label = "Name", Value = FirstNonEmpty(entry.Name, "Unknown") },
                    new FindingEvidence { Label = "Command", Value = FirstNonEmpty(entry.CommandLine, "Unavailable") },
                    new FindingEvidence { Label = "Query", Value = FirstNonEmpty(entry.Query, "Unavailable") },
                    new FindingEvidence { Label = "Why flagged", Value = commandClassification.Suspicious ? commandClassification.Reason : "WMI event subscription launches command or script code and should be verified." }
                ]
            });

            findingCount++;
            if (findingCount >= 15)
            {
                return;
            }
        }
    }

    private static void AnalyzeRemoteManagementPersistence(
        MachineSnapshot snapshot,
        List<DiagnosticFinding> findings)
    {
        var findingCount = 0;
        // Unlike the SYSTEM checks, this looks at every automatic or running service whatever
        // account it runs as, and stops after ten findings.
        foreach (var systemStart in snapshot.Persistence.SystemStarts.Where(start => IsAutoOrRunningSystemStart(start)))
        {
            var matchReason = GetRemoteManagementSignal(systemStart);
            if (string.IsNullOrWhiteSpace(matchReason))
            {
                continue;
            }

            findings.Add(new DiagnosticFinding
            {
                Id = $"remote-access-service-{GetStableId(FirstNonEmpty(systemStart.Name, systemStart.DisplayName, systemStart.CommandLine))}",
                Severity = FindingSeverity.Warning,
                Category = FindingCategory.PcIntegrity,
                Title = "Remote access service should be reviewed",
                Summary = "A remote access or remote management service is installed and can run in the background. If this was not intentionally installed by the parent, remove it and review recent administrator changes.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service", Value = FirstNonEmpty(systemStart.Name, systemStart.DisplayName, "Unknown") },
                    new FindingEvidence { Label = "Display name", Value = FirstNonEmpty(systemStart.DisplayName, systemStart.Name, "Unknown") },
                    new FindingEvidence { Label = "Startup mode", Value = FirstNonEmpty(systemStart.StartMode, "Unknown") },
                    new FindingEvidence { Label = "State", Value = FirstNonEmpty(systemStart.State, "Unknown") },
                    new FindingEvidence { Label = "Command", Value = FirstNonEmpty(systemStart.CommandLine, "Unavailable") },
                    new FindingEvidence { Label = "Why flagged", Value = matchReason }
                ]
            });

            findingCount++;
            if (findingCount >= 10)
            {
                return;
            }
        }
    }

    private static void AnalyzeFamilySafetyService(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        // The parental controls service is treated as optional here. Missing, disabled,
        // non-automatic and stopped states are all Information, and only a service DLL outside
        // system32 is Critical.
        var familySafety = snapshot.FamilySafety;
        var service = familySafety.ParentalControlsService;
        // When the service is absent, one finding summarises the registry key, the missing files
        // and the captured baseline. The method then returns without any further checks.
        if (!service.IsInstalled)
        {
            var missingSystemFiles = GetMissingFamilySafetySystemFiles(familySafety);
            var missingSystemFilesText = missingSystemFiles.Count == 0
                ? "Required Windows Family Safety files are present."
                : $"Missing: {string.Join(", ", missingSystemFiles)}";
            // The baseline time is shown in local time using the short 'g' format, or 'unknown
            // time' when none was captured.
            var baselineCapturedText = familySafety.ParentalControlsServiceRegistryBaselineCapturedAtUtc?.LocalDateTime.ToString("g") ?? "unknown time";

            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-service-missing",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.WindowsProtection,
                Title = "Windows Family Safety service is not installed",
                Summary = "The Windows Parental Controls service 'WpcMonSvc' was not found. This is optional if SolleTor Keeper is the primary parental control on this PC.",
                Evidence =
                [
                    new FindingEvidence { Label = "Expected service", Value = "WpcMonSvc" },
                    new FindingEvidence
                    {
                        Label = "Service registry key",
                        Value = familySafety.ParentalControlsServiceRegistryKeyExists
                            ? $"Present at {familySafety.ParentalControlsServiceRegistryKeyPath}"
                            : $"Missing at {familySafety.ParentalControlsServiceRegistryKeyPath}"
                    },
                    new FindingEvidence { Label = "Family Safety files", Value = missingSystemFilesText },
                    new FindingEvidence { Label = "Captured service baseline", Value = BuildFamilySafetyServiceRegistryBaselineText(familySafety, baselineCapturedText) }
                ]
            });
            return;
        }

        // The disabled and unexpected-start-mode findings exclude each other. A disabled service
        // whose status is not 'Running' also gets the not-running finding below.
        if (string.Equals(service.StartMode, "Disabled", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-service-disabled",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.WindowsProtection,
                Title = "Windows Family Safety service is turned off",
                Summary = "The Windows Parental Controls service is installed but disabled. This is optional if SolleTor Keeper is the primary parental control on this PC.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service", Value = service.ServiceName },
                    new FindingEvidence { Label = "Startup mode", Value = service.StartMode ?? "Unknown" }
                ]
            });
        }
        else if (!IsExpectedFamilySafetyServiceStartMode(service.StartMode))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-service-start-mode-unexpected",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.WindowsProtection,
                Title = "Windows Family Safety service startup is not automatic",
                Summary = $"The Windows Parental Controls service startup mode is '{service.StartMode ?? "Unknown"}'. SolleTor Keeper does not require this service; turn on service auto-start only if you still use Windows Family Safety.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service", Value = service.ServiceName },
                    new FindingEvidence { Label = "Startup mode", Value = service.StartMode ?? "Unknown" }
                ]
            });
        }

        // The status is compared with 'Running' ignoring case, and a null status appears as
        // 'Unknown' in the summary.
        if (!string.Equals(service.Status, "Running", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-service-not-running",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.WindowsProtection,
                Title = "Windows Family Safety service is not running",
                Summary = $"The Windows Parental Controls service is currently '{service.Status ?? "Unknown"}'. This is optional if SolleTor Keeper is the primary parental control on this PC.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service", Value = service.ServiceName },
                    new FindingEvidence { Label = "Startup mode", Value = service.StartMode ?? "Unknown" },
                    new FindingEvidence { Label = "Service DLL", Value = familySafety.ParentalControlsServiceDllPath ?? "Unavailable" }
                ]
            });
        }

        // The DLL path is checked only when one was captured. A blank path is reported by the
        // registry check instead.
        if (!string.IsNullOrWhiteSpace(familySafety.ParentalControlsServiceDllPath) &&
            !LooksLikeSystemFamilySafetyPath(familySafety.ParentalControlsServiceDllPath, "WpcDesktopMonSvc.dll"))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-service-dll-tampered",
                Severity = FindingSeverity.Critical,
                Category = FindingCategory.ParentalControls,
                Title = "Windows Family Safety service DLL path is unexpected",
                Summary = "WpcMonSvc is not configured to load the expected WpcDesktopMonSvc.dll from the Windows system directory.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service DLL", Value = familySafety.ParentalControlsServiceDllPath },
                    new FindingEvidence { Label = "Expected file", Value = "%SystemRoot%\\System32\\WpcDesktopMonSvc.dll" }
                ]
            });
        }
    }

    private static void AnalyzeFamilySafetyServiceRegistry(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        var familySafety = snapshot.FamilySafety;
        // An existing key yields a finding only when the ServiceDll value was not captured. A
        // missing key always yields one, even when the service check has already reported the
        // service missing.
        if (familySafety.ParentalControlsServiceRegistryKeyExists)
        {
            if (string.IsNullOrWhiteSpace(familySafety.ParentalControlsServiceDllPath))
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = "family-safety-service-registry-incomplete",
                    Severity = FindingSeverity.Information,
                    Category = FindingCategory.WindowsProtection,
                    Title = "Windows Family Safety service registry is incomplete",
                    Summary = "The WpcMonSvc service registry key exists, but the ServiceDll value was not captured. SolleTor Keeper does not require this service unless you still use Windows Family Safety.",
                    Evidence = BuildFamilySafetyServiceRegistryEvidence(familySafety)
                });
            }

            return;
        }

        findings.Add(new DiagnosticFinding
        {
            Id = "family-safety-service-registry-missing",
            Severity = FindingSeverity.Information,
            Category = FindingCategory.WindowsProtection,
            Title = "Windows Family Safety service registry is missing",
            Summary = "The Windows service registry key for WpcMonSvc is missing. This is optional if SolleTor Keeper is the primary parental control on this PC.",
            Evidence = BuildFamilySafetyServiceRegistryEvidence(familySafety)
        });
    }

    /// <summary>
    /// Evidence shared by both registry findings: key presence and path, the DLL path or
    /// 'Unavailable', the missing-file list, and the baseline description.
    /// </summary>
    private static List<FindingEvidence> BuildFamilySafetyServiceRegistryEvidence(FamilySafetySnapshot familySafety)
    {
        var missingSystemFiles = GetMissingFamilySafetySystemFiles(familySafety);
        var baselineCapturedText = familySafety.ParentalControlsServiceRegistryBaselineCapturedAtUtc?.LocalDateTime.ToString("g") ?? "unknown time";

        return
        [
            new FindingEvidence
            {
                Label = "Service registry key",
                Value = familySafety.ParentalControlsServiceRegistryKeyExists
                    ? $"Present at {familySafety.ParentalControlsServiceRegistryKeyPath}"
                    : $"Missing at {familySafety.ParentalControlsServiceRegistryKeyPath}"
            },
            new FindingEvidence
            {
                Label = "Service DLL",
                Value = string.IsNullOrWhiteSpace(familySafety.ParentalControlsServiceDllPath)
                    ? "Unavailable"
                    : familySafety.ParentalControlsServiceDllPath
            },
            new FindingEvidence
            {
                Label = "Family Safety core files",
                Value = missingSystemFiles.Count == 0
                    ? "Required Windows Family Safety files are present."
                    : $"Missing: {string.Join(", ", missingSystemFiles)}"
            },
            new FindingEvidence
            {
                Label = "Captured service baseline",
                Value = BuildFamilySafetyServiceRegistryBaselineText(familySafety, baselineCapturedText)
            }
        ];
    }

    /// <summary>
    /// Chooses the repair. When all Family Safety files are present, the service entry can be
    /// recreated. When any file is missing, only the file repair (SFC first, then DISM) is offered.
    /// </summary>
    private static List<RepairActionDefinition> BuildFamilySafetyServiceRegistryRepairs(FamilySafetySnapshot familySafety, DiagnosticOptions options)
    {
        var missingSystemFiles = GetMissingFamilySafetySystemFiles(familySafety);
        var repairs = new List<RepairActionDefinition>();
        if (missingSystemFiles.Count == 0)
        {
            repairs.Add(new RepairActionDefinition
            {
                ActionKey = "restore-family-safety-service-registry",
                Title = "Recreate Family Safety service entry",
                Description = "Recreate or repair the WpcMonSvc service registry entry from known Windows defaults, then start the service.",
                Target = familySafety.ParentalControlsService.ServiceName,
                CanExecuteLocally = true
            });
            return repairs;
        }

        if (missingSystemFiles.Count > 0)
        {
            repairs.Add(BuildFamilySafetySystemFileRepair(options));
        }

        return repairs;
    }
    /// <summary>
    /// Describes the captured service baseline. There may be none, one for this Windows build, or
    /// one for another build; in the last case the text says the repair uses Windows defaults
    /// instead.
    /// </summary>
    private static string BuildFamilySafetyServiceRegistryBaselineText(FamilySafetySnapshot familySafety, string baselineCapturedText)
    {
        if (!familySafety.ParentalControlsServiceRegistryBaselineExists)
        {
            return "No captured baseline is available. The repair can recreate WpcMonSvc from known Windows service defaults.";
        }

        var buildText = string.IsNullOrWhiteSpace(familySafety.ParentalControlsServiceRegistryBaselineWindowsBuild)
            ? "unknown Windows build"
            : familySafety.ParentalControlsServiceRegistryBaselineWindowsBuild;

        return familySafety.ParentalControlsServiceRegistryBaselineMatchesWindowsBuild
            ? $"Available ({buildText}, captured {baselineCapturedText})"
            : $"Available for a different Windows build ({buildText}, captured {baselineCapturedText}); the repair will use known Windows service defaults instead.";
    }

    private static void AnalyzeFamilySafetyTasks(MachineSnapshot snapshot, List<DiagnosticFinding> findings)
    {
        // Each required path is looked up separately. A path without a captured task gives an
        // Error, and the remaining checks for that path are skipped.
        foreach (var requiredTaskPath in RequiredFamilySafetyTaskPaths)
        {
            var task = snapshot.FamilySafety.ScheduledTasks.FirstOrDefault(candidate =>
                string.Equals(candidate.Path, requiredTaskPath, StringComparison.OrdinalIgnoreCase));

            if (task is null)
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = $"family-safety-task-missing-{GetStableId(requiredTaskPath)}",
                    Severity = FindingSeverity.Error,
                    Category = FindingCategory.ParentalControls,
                    Title = "Windows Family Safety scheduled task is missing",
                    Summary = $"The optional Windows Family Safety task '{requiredTaskPath}' was not captured.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "Expected task", Value = requiredTaskPath }
                    ]
                });
                continue;
            }

            // The disabled check and the unexpected-command check are independent, so one task can
            // yield both findings.
            if (!task.IsEnabled)
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = $"family-safety-task-disabled-{GetStableId(requiredTaskPath)}",
                    Severity = FindingSeverity.Error,
                    Category = FindingCategory.ParentalControls,
                    Title = "Windows Family Safety scheduled task is disabled",
                    Summary = $"The required task '{task.Path}' exists but is disabled.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "Task", Value = task.Path },
                        new FindingEvidence { Label = "State", Value = task.State }
                    ],
                    SuggestedRepairs =
                    [
                        new RepairActionDefinition
                        {
                            ActionKey = "enable-scheduled-task",
                            Title = "Enable Windows Family Safety scheduled task",
                            Description = "Re-enable the Windows Shell Family Safety task.",
                            Target = task.Path,
                            CanExecuteLocally = true
                        }
                    ]
                });
            }

            // Only the monitor task's command is checked. After expansion it must contain a
            // system32 folder and WpcMon.exe, and an empty command is not checked.
            if (string.Equals(requiredTaskPath, "\\Microsoft\\Windows\\Shell\\FamilySafetyMonitor", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(task.CommandLine) &&
                !LooksLikeSystemFamilySafetyPath(task.CommandLine, "WpcMon.exe"))
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = "family-safety-monitor-task-command-unexpected",
                    Severity = FindingSeverity.Critical,
                    Category = FindingCategory.ParentalControls,
                    Title = "Windows Family Safety monitor task command is unexpected",
                    Summary = "FamilySafetyMonitor should launch WpcMon.exe from the Windows system directory.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "Task", Value = task.Path },
                        new FindingEvidence { Label = "Command", Value = task.CommandLine }
                    ]
                });
            }
        }
    }

    private static void AnalyzeFamilySafetySystemFiles(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        var familySafety = snapshot.FamilySafety;
        // Maps captured files by name, ignoring case, so the evidence can show a captured path.
        // ToDictionary throws if two captured files share a name.
        var filesByName = familySafety.SystemFiles.ToDictionary(
            file => file.Name,
            StringComparer.OrdinalIgnoreCase);

        var missingFiles = GetMissingFamilySafetySystemFiles(familySafety);

        if (missingFiles.Count == 0)
        {
            return;
        }

        // One finding lists every missing file. A file that was recorded but does not exist shows
        // its captured path, while a file with no record shows only its name.
        findings.Add(new DiagnosticFinding
        {
            Id = "family-safety-system-files-missing",
            Severity = FindingSeverity.Critical,
            Category = FindingCategory.ParentalControls,
            Title = "Windows Family Safety system files are missing",
            Summary = "One or more Windows Parental Controls binaries are missing from System32. Family Safety components may be damaged.",
            Evidence = missingFiles
                .Select(fileName => new FindingEvidence
                {
                    Label = "Missing file",
                    Value = filesByName.TryGetValue(fileName, out var file) ? file.Path : fileName
                })
                .ToList(),
            SuggestedRepairs =
            [
                BuildFamilySafetySystemFileRepair(options)
            ]
        });
    }

    /// <summary>
    /// Escalates the repair. Until an SFC scan appears in the repair history, SFC is suggested;
    /// after that, DISM followed by SFC is offered. Both use the same 'FamilySafetySystemFiles'
    /// target.
    /// </summary>
    private static RepairActionDefinition BuildFamilySafetySystemFileRepair(DiagnosticOptions options)
    {
        if (!HasTriedFamilySafetySystemFileSfc(options))
        {
            return new RepairActionDefinition
            {
                ActionKey = "sfc-scan",
                Title = "Run System File Checker first",
                Description = "Run SFC to restore missing Windows Family Safety files before using DISM.",
                Target = "FamilySafetySystemFiles",
                CanExecuteLocally = true
            };
        }

        return new RepairActionDefinition
        {
            ActionKey = "repair-family-safety-windows-components",
            Title = "Repair Windows component store",
            Description = "Run DISM, then System File Checker again, because SFC was already tried and Windows Family Safety files are still missing.",
            Target = "FamilySafetySystemFiles",
            CanExecuteLocally = true
        };
    }

    private static bool HasTriedFamilySafetySystemFileSfc(DiagnosticOptions options)
    {
        // Any history entry with action 'sfc-scan' aimed at the Family Safety files, WpcMonSvc or
        // the whole system counts. Only the action key and the target are compared.
        return options.RepairHistory.Any(result =>
            string.Equals(result.ActionKey, "sfc-scan", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(result.Target, "FamilySafetySystemFiles", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(result.Target, "WpcMonSvc", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(result.Target, "System", StringComparison.OrdinalIgnoreCase)));
    }

    private static List<string> GetMissingFamilySafetySystemFiles(FamilySafetySnapshot familySafety)
    {
        // Uses the same name lookup as AnalyzeFamilySafetySystemFiles. The result follows the
        // order of RequiredFamilySafetyFiles, so the missing list always comes out in that fixed
        // order.
        var filesByName = familySafety.SystemFiles.ToDictionary(
            file => file.Name,
            StringComparer.OrdinalIgnoreCase);
        return RequiredFamilySafetyFiles
            .Where(fileName =>
                !filesByName.TryGetValue(fileName, out var file) ||
                !file.Exists)
            .ToList();
    }

    private static void AnalyzeFamilySafetyRegistry(MachineSnapshot snapshot, List<DiagnosticFinding> findings)
    {
        // A present key means nothing to report; its absence is an Error.
        if (snapshot.FamilySafety.ParentalControlsRegistryKeyExists)
        {
            return;
        }

        findings.Add(new DiagnosticFinding
        {
            Id = "family-safety-parental-controls-registry-missing",
            Severity = FindingSeverity.Error,
            Category = FindingCategory.ParentalControls,
            Title = "Microsoft Family Safety registry configuration is missing",
            Summary = "The Windows Parental Controls configuration registry key was not found. This can indicate a damaged or removed Family Safety component.",
            Evidence =
            [
                new FindingEvidence { Label = "Registry key", Value = snapshot.FamilySafety.ParentalControlsRegistryKeyPath }
            ]
        });
    }

    /// <summary>
    /// Shared shape for single-event findings. The evidence shows the log, ID, local time and
    /// actor, the first non-empty of target user, group, service or process, and the message, with
    /// fixed text where a field is blank.
    /// </summary>
    private static DiagnosticFinding CreateEventFinding(
        SystemEventInfo systemEvent,
        string id,
        FindingSeverity severity,
        string title,
        string summary)
    {
        return new DiagnosticFinding
        {
            Id = id,
            Severity = severity,
            Category = FindingCategory.PcIntegrity,
            Title = title,
            Summary = summary,
            Evidence =
            [
                new FindingEvidence { Label = "Log", Value = systemEvent.LogName },
                new FindingEvidence { Label = "Event ID", Value = systemEvent.EventId.ToString() },
                new FindingEvidence { Label = "Time", Value = systemEvent.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown" },
                new FindingEvidence { Label = "Actor", Value = string.IsNullOrWhiteSpace(systemEvent.ActorUserName) ? "Unknown" : systemEvent.ActorUserName },
                new FindingEvidence { Label = "Target", Value = FirstNonEmpty(systemEvent.TargetUserName, systemEvent.TargetGroupName, systemEvent.ServiceName, systemEvent.ProcessName, "Unknown") },
                new FindingEvidence { Label = "Message", Value = string.IsNullOrWhiteSpace(systemEvent.Message) ? "No formatted message available." : systemEvent.Message }
            ]
        };
    }

    /// <summary>
    /// Builds one finding for an administrator group change. It is Critical only when the event is
    /// an addition, its target is a watched child, and the changed local account is an
    /// administrator in the current snapshot. Other additions are Warnings.
    /// </summary>
    private static DiagnosticFinding CreateAdministratorGroupChangeFinding(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        SystemEventInfo systemEvent)
    {
        // The changed account's name comes from a SID lookup when possible. The matching local
        // user is then found by name so its current administrator flag can be read.
        var changedAccountName = ResolveChangedAccount(snapshot, systemEvent);
        var changedAccount = snapshot.Accounts.LocalUsers.FirstOrDefault(u =>
            MatchesUserName(u.UserName, changedAccountName));
        var possibleWatchedChildTarget = IsConfiguredChildEventTarget(snapshot, systemEvent, options);
        var isAdd = IsAdministratorGroupAddEvent(systemEvent);
        var changedAccountIsAdministrator = changedAccount?.IsAdministrator == true;
        // The nearby process is the best-matching process-creation event by the same actor within
        // ten minutes, if there is one.
        var nearbyProcess = FindNearbyProcessEvent(snapshot, systemEvent);
        var evidence = new List<FindingEvidence>
        {
            new()
            {
                Label = "Action",
                Value = isAdd ? "Added to administrator group" : "Removed from administrator group"
            },
            new()
            {
                Label = "Changed account",
                Value = FirstNonEmpty(changedAccountName, systemEvent.TargetUserName, systemEvent.MemberName, systemEvent.MemberSid, "Unknown")
            },
            new()
            {
                Label = "Administrator group",
                Value = FirstNonEmpty(systemEvent.TargetGroupName, "Administrators")
            },
            new()
            {
                Label = "Changed by",
                Value = string.IsNullOrWhiteSpace(systemEvent.ActorUserName) ? "Unknown" : systemEvent.ActorUserName
            },
            new()
            {
                Label = "Time",
                Value = systemEvent.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"
            },
            new()
            {
                Label = "Event ID",
                Value = systemEvent.EventId.ToString()
            }
        };
        // The member SID line is added only when the event carries one.
        if (!string.IsNullOrWhiteSpace(systemEvent.MemberSid))
        {
            evidence.Add(new FindingEvidence
            {
                Label = "Changed account SID",
                Value = systemEvent.MemberSid
            });
        }
        // When a process event is found, both its command line (or name) and its time are shown.
        // Otherwise the evidence says that command-line auditing may be off.
        if (nearbyProcess is not null)
        {
            evidence.Add(new FindingEvidence
            {
                Label = "Nearby process",
                Value = FirstNonEmpty(nearbyProcess.ProcessCommandLine, nearbyProcess.ProcessName)
            });
            evidence.Add(new FindingEvidence
            {
                Label = "Process event time",
                Value = nearbyProcess.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"
            });
        }
        else
        {
            evidence.Add(new FindingEvidence
            {
                Label = "Nearby process",
                Value = "No matching process creation event was captured. Windows may not have process command-line auditing enabled."
            });
        }
        // The Id joins the direction, the changed account and the UTC time stamp:
        // 'admin-group-added-', then a lowercased account name, then fourteen digits.
        return new DiagnosticFinding
        {
            Id = $"admin-group-{(isAdd ? "added" : "removed")}-{GetStableId(FirstNonEmpty(changedAccountName, systemEvent.TargetUserName, systemEvent.MemberSid, "unknown"))}-{GetEventTimeId(systemEvent)}",
            Severity = isAdd && possibleWatchedChildTarget && changedAccountIsAdministrator
                ? FindingSeverity.Critical
                : FindingSeverity.Warning,
            Category = FindingCategory.PcIntegrity,
            Title = isAdd && possibleWatchedChildTarget && changedAccountIsAdministrator
                ? "Child account was made administrator"
                : isAdd
                    ? "Account was added to Administrators"
                    : "Account was removed from Administrators",
            Summary = isAdd && possibleWatchedChildTarget && changedAccountIsAdministrator
                ? "Windows recorded the child account being added to an administrator group. The evidence below shows which account made the change and, when available, the nearby tool that was launched."
                : isAdd
                    ? "Windows recorded an account being added to an administrator group. Review the evidence below to identify which account made the change and whether it explains the bypass."
                    : "Windows recorded an administrator group removal. This helps reconstruct the account-rights timeline.",
            Evidence = evidence
        };
    }

    private static (bool Suspicious, FindingSeverity Severity, string Reason) ClassifySuspiciousSystemCommand(
        string commandLine,
        IReadOnlyCollection<WatchedChildTarget>? childTargets = null)
    {
        var normalized = NormalizeCommandLineForInspection(commandLine);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return (false, FindingSeverity.Information, string.Empty);
        }

        // Callers that pass no targets get an empty list, so the child-specific rule simply never
        // matches.
        childTargets ??= [];
        if (ContainsWatchedChildPrivilegeGrantPattern(normalized, childTargets))
        {
            return (
                true,
                FindingSeverity.Critical,
                "SYSTEM command appears to grant administrator rights to a watched child account.");
        }

        if (ReferencesUserControlledRunnable(normalized))
        {
            return (
                true,
                FindingSeverity.Critical,
                "SYSTEM command runs an executable or script from a user profile, Temp, Downloads, Public, or recycle-bin path.");
        }

        if (ContainsPrivilegeGrantPattern(normalized))
        {
            return (
                true,
                FindingSeverity.Critical,
                "SYSTEM command appears to create users, change administrator-group membership, or enable an administrator account.");
        }

        if (UsesShellOrScriptHost(normalized) && ContainsSuspiciousScriptPattern(normalized))
        {
            return (
                true,
                FindingSeverity.Warning,
                "SYSTEM command uses a shell or script host with encoded, downloaded, hidden, or inline execution.");
        }

        // Only the text after the last shell or script host is tested for trusted folders. So a
        // system32 cmd.exe that runs a script from another folder is still flagged.
        if (UsesShellOrScriptHost(normalized) &&
            ReferencesScriptFile(normalized) &&
            !ReferencesTrustedProgramPath(GetTextAfterShellOrScriptHost(normalized)))
        {
            return (
                true,
                FindingSeverity.Warning,
                "SYSTEM command runs a script through a shell or script host outside Windows and Program Files.");
        }

        return (false, FindingSeverity.Information, string.Empty);
    }

    /// <summary>
    /// Builds the set of watched children. Names and SIDs from options are trimmed and gathered,
    /// and each local user matching either adds both its name and its SID. Each name then becomes a
    /// target paired with its account's SID, and each SID a target paired with its account's name,
    /// with empty strings when no account is found. Distinct on the record removes duplicates, so
    /// an expected name whose account has a SID yields one target holding both.
    /// </summary>
    private static List<WatchedChildTarget> CreateWatchedChildTargets(MachineSnapshot snapshot, DiagnosticOptions options)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(options.ExpectedChildUserName))
        {
            names.Add(options.ExpectedChildUserName.Trim());
        }

        foreach (var name in options.WatchedChildUserNames.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            names.Add(name.Trim());
        }

        foreach (var sid in options.WatchedChildSids.Where(sid => !string.IsNullOrWhiteSpace(sid)))
        {
            sids.Add(sid.Trim());
        }

        // Matching uses MatchesUserName, so a configured 'PC\kid' matches the local user 'kid'. A
        // matched account adds both its name and, when present, its SID.
        foreach (var account in snapshot.Accounts.LocalUsers)
        {
            var matchesName = names.Any(name => MatchesUserName(account.UserName, name));
            var matchesSid = !string.IsNullOrWhiteSpace(account.Sid) && sids.Contains(account.Sid!);
            if (!matchesName && !matchesSid)
            {
                continue;
            }

            names.Add(account.UserName);
            if (!string.IsNullOrWhiteSpace(account.Sid))
            {
                sids.Add(account.Sid!);
            }
        }

        // A name with no local account still produces a target with an empty SID, and a SID with
        // no account produces a target with an empty name. Both can still match event text.
        return names
            .Select(name => new WatchedChildTarget(
                name,
                snapshot.Accounts.LocalUsers.FirstOrDefault(candidate => MatchesUserName(candidate.UserName, name))?.Sid ?? string.Empty))
            .Concat(sids.Select(sid => new WatchedChildTarget(
                snapshot.Accounts.LocalUsers.FirstOrDefault(candidate => string.Equals(candidate.Sid, sid, StringComparison.OrdinalIgnoreCase))?.UserName ?? string.Empty,
                sid)))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// SID lookup wins over name lookup, but a target whose SID is unknown and whose name is known
    /// still resolves through the name. Returns null when neither matches.
    /// </summary>
    private static LocalUserAccount? ResolveWatchedChildAccount(MachineSnapshot snapshot, WatchedChildTarget target)
    {
        if (!string.IsNullOrWhiteSpace(target.Sid))
        {
            var bySid = snapshot.Accounts.LocalUsers.FirstOrDefault(account =>
                string.Equals(account.Sid, target.Sid, StringComparison.OrdinalIgnoreCase));
            if (bySid is not null)
            {
                return bySid;
            }
        }

        return string.IsNullOrWhiteSpace(target.UserName)
            ? null
            : snapshot.Accounts.LocalUsers.FirstOrDefault(account => MatchesUserName(account.UserName, target.UserName));
    }

    /// <summary>
    /// Expands %VARIABLES%, turns forward slashes into backslashes, trims and lowercases, so null
    /// becomes an empty string. Because '/' becomes '\', switches such as '/add' appear as '\add'
    /// afterwards. That is why the switch checks below also look for a backslash form.
    /// </summary>
    private static string NormalizeCommandLineForInspection(string commandLine)
    {
        return Environment.ExpandEnvironmentVariables(commandLine ?? string.Empty)
            .Replace('/', '\\')
            .Trim()
            .ToLowerInvariant();
    }

    /// <summary>
    /// Accepts the three spellings of the SYSTEM account, ignoring case. Anything else, including
    /// null, is false.
    /// </summary>
    private static bool RunsAsSystem(string value)
    {
        return string.Equals(value, "SYSTEM", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "LocalSystem", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the service is running now, or is set to start automatically under any of three
    /// spellings.
    /// </summary>
    private static bool IsAutoOrRunningSystemStart(SystemStartInfo systemStart)
    {
        return string.Equals(systemStart.State, "Running", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemStart.StartMode, "Auto", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemStart.StartMode, "Automatic", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemStart.StartMode, "Auto Start", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks for user profile, temp, downloads, desktop, public and recycle-bin folders. It also
    /// looks for user-folder variables in case they remain unexpanded.
    /// </summary>
    private static bool ReferencesUserControlledPath(string value)
    {
        return ContainsAny(
            value,
            "\\users\\",
            "\\appdata\\",
            "\\downloads\\",
            "\\desktop\\",
            "\\temp\\",
            "\\tmp\\",
            "\\public\\",
            "\\$recycle.bin\\",
            "%userprofile%",
            "%appdata%",
            "%localappdata%",
            "%temp%",
            "%tmp%",
            "%public%");
    }

    /// <summary>
    /// Needs both a user-controlled folder and a runnable extension somewhere in the same text; the
    /// two need not belong to the same path.
    /// </summary>
    private static bool ReferencesUserControlledRunnable(string value)
    {
        return ReferencesUserControlledPath(value) &&
               ContainsAny(
                   value,
                   ".exe",
                   ".com",
                   ".dll",
                   ".ps1",
                   ".bat",
                   ".cmd",
                   ".vbs",
                   ".vbe",
                   ".js",
                   ".jse",
                   ".wsf",
                   ".msi",
                   ".lnk",
                   ".scr");
    }

    /// <summary>
    /// Each line of the || chain is its own &amp;&amp; group. The five patterns are: adding to the
    /// Administrators group with an add switch, Add-LocalGroupMember naming administrators,
    /// New-LocalUser, enabling the Administrator account, and schtasks creating a task that
    /// mentions system. The checks are ordinal, so the input must already be normalized lowercase.
    /// </summary>
    private static bool ContainsPrivilegeGrantPattern(string value)
    {
        return value.Contains("localgroup administrators", StringComparison.Ordinal) && ContainsCommandSwitch(value, "add") ||
               value.Contains("add-localgroupmember", StringComparison.Ordinal) && value.Contains("administrators", StringComparison.Ordinal) ||
               value.Contains("new-localuser", StringComparison.Ordinal) ||
               ContainsAdministratorEnablePattern(value) ||
               value.Contains("schtasks", StringComparison.Ordinal) && ContainsCommandSwitch(value, "create") && value.Contains("system", StringComparison.Ordinal);
    }

    /// <summary>
    /// Requires a space before the switch and accepts '/', '\' or '-' as its prefix. Example: the
    /// normalized text 'net localgroup administrators kid \add' matches through the ' \add' form.
    /// </summary>
    private static bool ContainsCommandSwitch(string value, string switchName)
    {
        return value.Contains($" /{switchName}", StringComparison.Ordinal) ||
               value.Contains($" \\{switchName}", StringComparison.Ordinal) ||
               value.Contains($" -{switchName}", StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches net, net.exe or net1.exe enabling the account named administrator. The '\active:yes'
    /// form is what '/active:yes' becomes after normalization.
    /// </summary>
    private static bool ContainsAdministratorEnablePattern(string value)
    {
        return (value.Contains("net user administrator", StringComparison.Ordinal) ||
                value.Contains("net.exe user administrator", StringComparison.Ordinal) ||
                value.Contains("net1.exe user administrator", StringComparison.Ordinal)) &&
               (value.Contains("/active:yes", StringComparison.Ordinal) ||
                value.Contains("\\active:yes", StringComparison.Ordinal));
    }

    /// <summary>
    /// Requires a grant pattern plus a mention of a watched child's name or SID anywhere in the
    /// text. With no targets it is always false.
    /// </summary>
    private static bool ContainsWatchedChildPrivilegeGrantPattern(string value, IReadOnlyCollection<WatchedChildTarget> childTargets)
    {
        return childTargets.Count > 0 &&
               ContainsPrivilegeGrantPattern(value) &&
               childTargets.Any(target =>
                   ContainsChildToken(value, target.UserName) ||
                   ContainsChildToken(value, target.Sid));
    }

    /// <summary>
    /// Blank tokens never match, which stops an empty SID or name from matching every string. The
    /// token is normalized like the text and matched as a substring, so it also matches inside
    /// longer words.
    /// </summary>
    private static bool ContainsChildToken(string value, string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var normalizedToken = NormalizeCommandLineForInspection(token);
        return value.Contains(normalizedToken, StringComparison.Ordinal);
    }
    /// <summary>
    /// All three conditions are needed: the task is hidden, its command uses a shell or script
    /// host, and at least one trigger text mentions Startup or Logon.
    /// </summary>
    private static bool IsHiddenStartupOrLogonShellTask(ScheduledTaskInfo task)
    {
        if (!task.IsHidden || !UsesShellOrScriptHost(NormalizeCommandLineForInspection(task.CommandLine)))
        {
            return false;
        }

        return task.Triggers.Any(trigger =>
            trigger.Contains("Startup", StringComparison.OrdinalIgnoreCase) ||
            trigger.Contains("Logon", StringComparison.OrdinalIgnoreCase));
    }
    private static bool IsKnownWindowsMaintenanceTask(ScheduledTaskInfo task)
    {
        var taskPath = FirstNonEmpty(task.Path, task.Name);
        if (string.Equals(taskPath, "\\Microsoft\\Windows\\SMB\\UninstallSMB1ClientTask", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(taskPath, "\\Microsoft\\Windows\\SMB\\UninstallSMB1ServerTask", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var normalizedCommand = NormalizeCommandLineForInspection(task.CommandLine);
        return taskPath.StartsWith("\\Microsoft\\Windows\\SMB\\", StringComparison.OrdinalIgnoreCase) &&
               normalizedCommand.Contains("\\windows\\system32\\windowspowershell\\v1.0\\modules\\smbshare\\disableunusedsmb1.ps1", StringComparison.Ordinal);
    }

    /// <summary>
    /// A WMI entry is an executable consumer when its surface type mentions 'consumer' and its
    /// joined text uses a shell or script host, names a script file, or carries a grant pattern.
    /// </summary>
    private static bool IsExecutableWmiConsumer(WmiPersistenceInfo entry)
    {
        return entry.SurfaceType.Contains("consumer", StringComparison.OrdinalIgnoreCase) &&
               (UsesShellOrScriptHost(NormalizeCommandLineForInspection(BuildWmiSearchText(entry))) ||
                ReferencesScriptFile(NormalizeCommandLineForInspection(BuildWmiSearchText(entry))) ||
                ContainsPrivilegeGrantPattern(NormalizeCommandLineForInspection(BuildWmiSearchText(entry))));
    }

    /// <summary>
    /// An entry is actionable when its text has a grant pattern, a grant pattern naming a watched
    /// child, or a runnable file inside a user-controlled folder.
    /// </summary>
    private static bool ContainsActionableWmiSignal(
        WmiPersistenceInfo entry,
        IReadOnlyCollection<WatchedChildTarget> childTargets)
    {
        var rawSearchText = BuildWmiSearchText(entry);
        var normalizedSearchText = NormalizeCommandLineForInspection(rawSearchText);
        return ContainsPrivilegeGrantPattern(normalizedSearchText) ||
               ContainsWatchedChildPrivilegeGrantPattern(normalizedSearchText, childTargets) ||
               ReferencesUserControlledRunnable(normalizedSearchText);
    }

    /// <summary>
    /// string.Join writes null fields as empty strings, so a missing field never throws; the result
    /// may contain repeated spaces.
    /// </summary>
    private static string BuildWmiSearchText(WmiPersistenceInfo entry)
    {
        return string.Join(" ", new[]
        {
            entry.SurfaceType,
            entry.Name,
            entry.CommandLine,
            entry.Query,
            entry.Details
        });
    }

    /// <summary>
    /// Keeper's own services are excluded before keyword matching, so Keeper is never reported as
    /// remote access. Example: a service displayed as 'TeamViewer' normalizes to 'teamviewer', and
    /// the reason names that keyword.
    /// </summary>
    private static string GetRemoteManagementSignal(SystemStartInfo systemStart)
    {
        var searchable = NormalizeCommandLineForInspection(string.Join(
            " ",
            systemStart.Name,
            systemStart.DisplayName,
            systemStart.CommandLine));
        if (string.IsNullOrWhiteSpace(searchable) || IsSolleTorService(searchable))
        {
            return string.Empty;
        }

        var matchingKeyword = RemoteManagementKeywords.FirstOrDefault(keyword =>
            searchable.Contains(keyword, StringComparison.OrdinalIgnoreCase));

        return string.IsNullOrWhiteSpace(matchingKeyword)
            ? string.Empty
            : $"Service name or command line matches remote access keyword '{matchingKeyword}'.";
    }
    /// <summary>
    /// Hosts are matched as plain substrings of the whole text, so a command that only passes
    /// 'cmd.exe' as an argument also counts.
    /// </summary>
    private static bool UsesShellOrScriptHost(string value)
    {
        return ContainsAny(
            value,
            "powershell.exe",
            "pwsh.exe",
            "cmd.exe",
            "wscript.exe",
            "cscript.exe",
            "mshta.exe",
            "rundll32.exe",
            "regsvr32.exe",
            "bitsadmin.exe",
            "certutil.exe");
    }

    /// <summary>
    /// Patterns with spaces around them match only as separate words: ' iex ' matches on its own,
    /// but not inside a longer word.
    /// </summary>
    private static bool ContainsSuspiciousScriptPattern(string value)
    {
        return ContainsAny(
            value,
            " -encodedcommand",
            " /encodedcommand",
            " -enc ",
            " /enc ",
            "frombase64string",
            "downloadstring",
            "invoke-expression",
            " iex ",
            "invoke-webrequest",
            "start-bitstransfer",
            " -windowstyle hidden",
            " -w hidden",
            " -nop ",
            " -noprofile ",
            " -executionpolicy bypass");
    }

    /// <summary>
    /// Script extensions, matched anywhere in the text.
    /// </summary>
    private static bool ReferencesScriptFile(string value)
    {
        return ContainsAny(
            value,
            ".ps1",
            ".vbs",
            ".vbe",
            ".js",
            ".jse",
            ".wsf",
            ".bat",
            ".cmd");
    }

    /// <summary>
    /// Windows system folders and Program Files, matched in normalized lowercase text.
    /// </summary>
    private static bool ReferencesTrustedProgramPath(string value)
    {
        return ContainsAny(
            value,
            "\\windows\\system32\\",
            "\\windows\\syswow64\\",
            "\\program files\\",
            "\\program files (x86)\\");
    }

    private static string GetTextAfterShellOrScriptHost(string value)
    {
        // Returns the arguments that follow the last shell or script host in the normalized text.
        var end = 0;
        // Example: for 'c:\windows\system32\cmd.exe \c c:\tools\run.bat' the cmd.exe match ends
        // right after 'cmd.exe', so ' \c c:\tools\run.bat' is returned. When no host is found, end
        // stays 0 and the whole text is returned.
        foreach (var host in new[] { "powershell.exe", "pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe", "bitsadmin.exe", "certutil.exe" })
        {
            var index = value.LastIndexOf(host, StringComparison.Ordinal);
            if (index >= 0)
            {
                end = Math.Max(end, index + host.Length);
            }
        }

        return value[end..];
    }

    /// <summary>
    /// Expects a normalized lowercase source, because the comparison is ordinal.
    /// </summary>
    private static bool IsMachineWideStartupSource(string source)
    {
        return source.Contains("localmachine", StringComparison.Ordinal) ||
               source.Contains("commonstartupfolder", StringComparison.Ordinal);
    }

    private static bool SourceMatchesWatchedChild(string source, IReadOnlyCollection<WatchedChildTarget> childTargets)
    {
        return childTargets.Any(target =>
            ContainsChildToken(source, target.UserName) ||
            ContainsChildToken(source, target.Sid));
    }

    private static bool ContainsAny(string value, params string[] fragments)
    {
        return fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Security log event 1102 and System log event 104 are the two events this analyzer treats as
    /// a cleared log.
    /// </summary>
    private static bool IsEventLogCleared(SystemEventInfo systemEvent)
    {
        return string.Equals(systemEvent.LogName, "Security", StringComparison.OrdinalIgnoreCase) && systemEvent.EventId == 1102 ||
               string.Equals(systemEvent.LogName, "System", StringComparison.OrdinalIgnoreCase) && systemEvent.EventId == 104;
    }

    /// <summary>
    /// Six event IDs count as membership changes, but only when the group name or the message
    /// mentions Administrators or the SID text checked by ContainsAdministratorGroup.
    /// IsAdministratorGroupAddEvent picks out the three addition IDs among them.
    /// </summary>
    private static bool IsAdministratorGroupChange(SystemEventInfo systemEvent)
    {
        var administratorGroupEvent = systemEvent.EventId is 4728 or 4732 or 4756 or 4733 or 4729 or 4757;
        return administratorGroupEvent && (ContainsAdministratorGroup(systemEvent.TargetGroupName) ||
                                           ContainsAdministratorGroup(systemEvent.Message));
    }

    private static bool IsAdministratorGroupAddEvent(SystemEventInfo systemEvent)
    {
        return systemEvent.EventId is 4728 or 4732 or 4756;
    }

    /// <summary>
    /// ID 4672 events whose actor or target user name resolves to a configured child.
    /// </summary>
    private static bool IsSpecialPrivilegeEventForChild(MachineSnapshot snapshot, SystemEventInfo systemEvent, DiagnosticOptions options)
    {
        return systemEvent.EventId == 4672 &&
               (MatchesConfiguredChildName(snapshot, systemEvent.ActorUserName, options) ||
                MatchesConfiguredChildName(snapshot, systemEvent.TargetUserName, options));
    }

    /// <summary>
    /// Requires a process-creation event by a configured child with a recorded process name. Only
    /// the file name part of that name is compared.
    /// </summary>
    private static bool IsRiskyElevatedProcessEvent(MachineSnapshot snapshot, SystemEventInfo systemEvent, DiagnosticOptions options)
    {
        if (systemEvent.EventId != 4688 ||
            !MatchesConfiguredChildName(snapshot, systemEvent.ActorUserName, options) ||
            string.IsNullOrWhiteSpace(systemEvent.ProcessName))
        {
            return false;
        }

        return IsAdministrativeProcessName(systemEvent.ProcessName);
    }

    /// <summary>
    /// Compares just the file name from a full path, ignoring case, against a fixed list of shells,
    /// account, registry, service and task tools, and management consoles.
    /// </summary>
    private static bool IsAdministrativeProcessName(string processPath)
    {
        var fileName = Path.GetFileName(processPath);
        return fileName.Equals("cmd.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("pwsh.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("net.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("net1.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("runas.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("reg.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("sc.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("schtasks.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("lusrmgr.msc", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("compmgmt.msc", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("mmc.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Event IDs that this analyzer treats as local account creation or account setting changes.
    /// </summary>
    private static bool IsAccountControlChangeEvent(SystemEventInfo systemEvent)
    {
        return systemEvent.EventId is 4720 or 4722 or 4738 or 4740;
    }

    private static bool IsAuditPolicyChangeEvent(SystemEventInfo systemEvent)
    {
        return systemEvent.EventId == 4719;
    }

    /// <summary>
    /// In the service summary, 7040 is shown as a start-mode change and the other two IDs as
    /// installations.
    /// </summary>
    private static bool IsServiceInstallOrChangeEvent(SystemEventInfo systemEvent)
    {
        return systemEvent.EventId is 4697 or 7045 or 7040;
    }

    /// <summary>
    /// A service-state event in the System log counts as a start only when its message contains
    /// 'running'.
    /// </summary>
    private static bool IsServiceStartEvent(SystemEventInfo systemEvent)
    {
        return string.Equals(systemEvent.LogName, "System", StringComparison.OrdinalIgnoreCase) &&
               systemEvent.EventId == 7036 &&
               systemEvent.Message.Contains("running", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Used to drop Keeper's own installs and restarts from the service and correlation evidence.
    /// The service, message and process fields are joined before the SolleTor name check.
    /// </summary>
    private static bool IsSolleTorOperationalServiceEvent(SystemEventInfo systemEvent)
    {
        return (IsServiceInstallOrChangeEvent(systemEvent) || IsServiceStartEvent(systemEvent)) &&
               IsSolleTorService(string.Join(
                   " ",
                   systemEvent.ServiceName,
                   systemEvent.Message,
                   systemEvent.ProcessName,
                   systemEvent.ProcessCommandLine));
    }

    /// <summary>
    /// Recognised by the Task Scheduler operational log name, or by a provider name containing
    /// TaskScheduler.
    /// </summary>
    private static bool IsTaskSchedulerEvent(SystemEventInfo systemEvent)
    {
        return string.Equals(systemEvent.LogName, "Microsoft-Windows-TaskScheduler/Operational", StringComparison.OrdinalIgnoreCase) ||
               systemEvent.ProviderName.Contains("TaskScheduler", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPowerShellEvent(SystemEventInfo systemEvent)
    {
        return string.Equals(systemEvent.LogName, "Microsoft-Windows-PowerShell/Operational", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemEvent.LogName, "Windows PowerShell", StringComparison.OrdinalIgnoreCase) ||
               systemEvent.ProviderName.Contains("PowerShell", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches any service name containing 'Wpc' or 'Family', except Keeper's own.
    /// </summary>
    private static bool IsFamilySafetyService(string serviceName)
    {
        return (serviceName.Contains("Wpc", StringComparison.OrdinalIgnoreCase) ||
                serviceName.Contains("Family", StringComparison.OrdinalIgnoreCase)) &&
               !IsSolleTorService(serviceName);
    }

    private static bool IsSolleTorService(string serviceName)
    {
        // The companion check is separate because its internal name might appear in event text
        // without the "SolleTor" prefix in the same form.
        return serviceName.Contains("SolleTor", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Contains(CompanionServiceInternalName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Identity comes from the name and display name together. Both the identity and the command
    /// line must point to the same Keeper service, so a service named like Keeper but running
    /// another executable is still inspected.
    /// </summary>
    private static bool IsManagedSolleTorKeeperSystemStart(SystemStartInfo systemStart)
    {
        var serviceIdentity = string.Join(" ", systemStart.Name, systemStart.DisplayName);
        var isProductService = serviceIdentity.Contains(ProductServiceInternalName, StringComparison.OrdinalIgnoreCase) ||
                                serviceIdentity.Contains(ProductServiceDisplayName, StringComparison.OrdinalIgnoreCase);
        var isCompanionService = serviceIdentity.Contains(CompanionServiceInternalName, StringComparison.OrdinalIgnoreCase) ||
                                 serviceIdentity.Contains(CompanionServiceDisplayName, StringComparison.OrdinalIgnoreCase);
        var command = systemStart.CommandLine ?? string.Empty;

        return (isProductService && command.Contains(ProductServiceExecutableName, StringComparison.OrdinalIgnoreCase)) ||
               (isCompanionService && command.Contains(CompanionServiceExecutableName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts the group by name or by the SID text it checks for, ignoring case.
    /// </summary>
    private static bool ContainsAdministratorGroup(string value)
    {
        return value.Contains("Administrators", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("S-1-5-32-544", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both sides must be non-blank, so a blank expected name matches nothing.
    /// </summary>
    private static bool MatchesOptionalUserName(string value, string expectedUserName)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.IsNullOrWhiteSpace(expectedUserName) &&
               MatchesUserName(value, expectedUserName);
    }

    /// <summary>
    /// A name matches when it equals the expected child name or a watched name, or when the local
    /// user with that name has a watched SID. Domain prefixes are ignored through MatchesUserName.
    /// </summary>
    private static bool MatchesConfiguredChildName(MachineSnapshot snapshot, string value, DiagnosticOptions options)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (MatchesOptionalUserName(value, options.ExpectedChildUserName) ||
            options.WatchedChildUserNames.Any(name => MatchesOptionalUserName(value, name)))
        {
            return true;
        }

        var user = snapshot.Accounts.LocalUsers.FirstOrDefault(candidate => MatchesUserName(candidate.UserName, value));
        return user is not null &&
               !string.IsNullOrWhiteSpace(user.Sid) &&
               options.WatchedChildSids.Contains(user.Sid, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An event targets a watched child when its target or member matches the expected name or a
    /// watched name, directly or through that account's SID. It also does when one of its four
    /// target fields equals a watched SID. The name fields are compared with SIDs too, since an
    /// event can hold a SID there.
    /// </summary>
    private static bool IsConfiguredChildEventTarget(MachineSnapshot snapshot, SystemEventInfo systemEvent, DiagnosticOptions options)
    {
        if (IsExpectedChildEventTarget(snapshot, systemEvent, options.ExpectedChildUserName))
        {
            return true;
        }

        if (options.WatchedChildUserNames.Any(name => IsExpectedChildEventTarget(snapshot, systemEvent, name)))
        {
            return true;
        }

        return options.WatchedChildSids.Any(sid =>
            !string.IsNullOrWhiteSpace(sid) &&
            (string.Equals(systemEvent.TargetSid, sid, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(systemEvent.MemberSid, sid, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(systemEvent.TargetUserName, sid, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(systemEvent.MemberName, sid, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// First compares the event's target and member names. If neither matches, it resolves the
    /// expected name to a local account and compares that account's SID with the event's SID and
    /// name fields.
    /// </summary>
    private static bool IsExpectedChildEventTarget(MachineSnapshot snapshot, SystemEventInfo systemEvent, string expectedUserName)
    {
        if (MatchesOptionalUserName(systemEvent.TargetUserName, expectedUserName) ||
            MatchesOptionalUserName(systemEvent.MemberName, expectedUserName))
        {
            return true;
        }

        var expectedUser = snapshot.Accounts.LocalUsers.FirstOrDefault(account =>
            !string.IsNullOrWhiteSpace(expectedUserName) &&
            MatchesUserName(account.UserName, expectedUserName));
        if (expectedUser is null || string.IsNullOrWhiteSpace(expectedUser.Sid))
        {
            return false;
        }

        return string.Equals(systemEvent.TargetSid, expectedUser.Sid, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemEvent.MemberSid, expectedUser.Sid, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemEvent.TargetUserName, expectedUser.Sid, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemEvent.MemberName, expectedUser.Sid, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the first non-empty SID or name field as a possible SID. When a local user has that
    /// SID, its user name is returned; otherwise the event's target or member name, or an empty
    /// string.
    /// </summary>
    private static string ResolveChangedAccount(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent)
    {
        var sid = FirstNonEmpty(systemEvent.TargetSid, systemEvent.MemberSid, systemEvent.TargetUserName, systemEvent.MemberName);
        var localUserBySid = snapshot.Accounts.LocalUsers.FirstOrDefault(user =>
            !string.IsNullOrWhiteSpace(user.Sid) &&
            string.Equals(user.Sid, sid, StringComparison.OrdinalIgnoreCase));

        return localUserBySid?.UserName ?? FirstNonEmpty(systemEvent.TargetUserName, systemEvent.MemberName);
    }
    /// <summary>
    /// Looks the account up by name first, then by SID on the same candidate. Returns null when the
    /// changed account is not among the captured local users.
    /// </summary>
    private static LocalUserAccount? ResolveChangedLocalAccount(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent)
    {
        var changedAccountName = ResolveChangedAccount(snapshot, systemEvent);
        if (!string.IsNullOrWhiteSpace(changedAccountName))
        {
            var byName = snapshot.Accounts.LocalUsers.FirstOrDefault(user =>
                MatchesUserName(user.UserName, changedAccountName));
            if (byName is not null)
            {
                return byName;
            }
        }

        var changedSid = FirstNonEmpty(systemEvent.TargetSid, systemEvent.MemberSid, systemEvent.TargetUserName, systemEvent.MemberName);
        return snapshot.Accounts.LocalUsers.FirstOrDefault(user =>
            !string.IsNullOrWhiteSpace(user.Sid) &&
            string.Equals(user.Sid, changedSid, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Needs both a time and an actor. Among process-creation events by the same actor within ten
    /// minutes, administration tools are preferred, then the nearest in time. Returns null when
    /// none qualify.
    /// </summary>
    private static SystemEventInfo? FindNearbyProcessEvent(MachineSnapshot snapshot, SystemEventInfo anchorEvent)
    {
        if (anchorEvent.CreatedUtc is null || string.IsNullOrWhiteSpace(anchorEvent.ActorUserName))
        {
            return null;
        }

        var anchorTime = anchorEvent.CreatedUtc.Value;
        return snapshot.SystemLogs.Events
            .Where(candidate =>
                candidate.EventId == 4688 &&
                candidate.CreatedUtc is not null &&
                MatchesUserName(candidate.ActorUserName, anchorEvent.ActorUserName) &&
                Math.Abs((candidate.CreatedUtc.Value - anchorTime).TotalMinutes) <= 10)
            .OrderByDescending(candidate => IsAdministrativeProcessName(candidate.ProcessName))
            .ThenBy(candidate => Math.Abs((candidate.CreatedUtc!.Value - anchorTime).TotalSeconds))
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, or an empty string when
    /// all of them are.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Null or short strings are returned unchanged. Longer ones keep the first maximumLength
    /// characters plus '...', so a 300-character message becomes 243 characters.
    /// </summary>
    private static string TruncateForFinding(string value, int maximumLength)
    {
        return string.IsNullOrEmpty(value) || value.Length <= maximumLength
            ? value
            : value[..maximumLength] + "...";
    }

    /// <summary>
    /// A fourteen-digit UTC stamp in yyyyMMddHHmmss form that keeps event-based Ids apart. Events
    /// without a time all share 'unknown-time'.
    /// </summary>
    private static string GetEventTimeId(SystemEventInfo systemEvent)
    {
        return systemEvent.CreatedUtc?.UtcDateTime.ToString("yyyyMMddHHmmss") ?? "unknown-time";
    }

    /// <summary>
    /// Counts findings per severity and takes the headline from the highest severity present. The
    /// description is the summary of the first Critical finding, else the first Error, else empty;
    /// warnings and information never supply one.
    /// </summary>
    private static MachineSummary BuildSummary(IReadOnlyCollection<DiagnosticFinding> findings)
    {
        var criticalCount = findings.Count(finding => finding.Severity == FindingSeverity.Critical);
        var errorCount = findings.Count(finding => finding.Severity == FindingSeverity.Error);
        var warningCount = findings.Count(finding => finding.Severity == FindingSeverity.Warning);
        var infoCount = findings.Count(finding => finding.Severity == FindingSeverity.Information);

        var headline = criticalCount > 0
            ? "SolleTor Keeper can be bypassed"
            : errorCount > 0
                ? "SolleTor Keeper components are broken"
                : warningCount > 0
                    ? "SolleTor Keeper needs attention"
                    : "SolleTor Keeper baseline looks intact";

        string headlineDescription = string.Empty;
        if (criticalCount > 0)
        {
            headlineDescription = findings.FirstOrDefault(f => f.Severity == FindingSeverity.Critical)?.Summary ?? string.Empty;
        }
        else if (errorCount > 0)
        {
            headlineDescription = findings.FirstOrDefault(f => f.Severity == FindingSeverity.Error)?.Summary ?? string.Empty;
        }

        return new MachineSummary
        {
            TotalFindings = findings.Count,
            CriticalFindings = criticalCount,
            ErrorFindings = errorCount,
            WarningFindings = warningCount,
            InformationalFindings = infoCount,
            Headline = headline,
            HeadlineDescription = headlineDescription
        };
    }

    /// <summary>
    /// Compares user names after trimming and dropping any prefix up to the last backslash,
    /// ignoring case, so 'PC\Kid' and 'kid' match. Null is treated as empty.
    /// </summary>
    private static bool MatchesUserName(string left, string right)
    {
        static string Normalize(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            var separatorIndex = normalized.LastIndexOf('\\');
            return separatorIndex < 0
                ? normalized
                : normalized[(separatorIndex + 1)..];
        }

        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The built-in administrator is recognised by the name 'Administrator' or by a SID ending in
    /// -500, ignoring case.
    /// </summary>
    private static bool IsBuiltInAdministratorAccount(LocalUserAccount account)
    {
        return string.Equals(account.UserName, "Administrator", StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(account.Sid) && account.Sid!.EndsWith("-500", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A higher rank sorts first. Information and any other value share rank 1.
    /// </summary>
    private static int GetSeverityRank(FindingSeverity severity)
    {
        return severity switch
        {
            FindingSeverity.Critical => 4,
            FindingSeverity.Error => 3,
            FindingSeverity.Warning => 2,
            _ => 1
        };
    }

    /// <summary>
    /// A blank start mode is not automatic. The three accepted spellings are compared ignoring
    /// case.
    /// </summary>
    private static bool IsExpectedFamilySafetyServiceStartMode(string? startMode)
    {
        if (string.IsNullOrWhiteSpace(startMode))
        {
            return false;
        }

        return string.Equals(startMode, "Automatic", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(startMode, "Auto", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(startMode, "Auto Start", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// After expanding variables and normalizing, the path must contain '\windows\system32\' and
    /// the expected file name somewhere. Example: '%SystemRoot%\System32\WpcDesktopMonSvc.dll'
    /// passes when SystemRoot expands to a folder ending in \Windows.
    /// </summary>
    private static bool LooksLikeSystemFamilySafetyPath(string rawValue, string expectedFileName)
    {
        var expanded = Environment.ExpandEnvironmentVariables(rawValue).Replace('/', '\\').Trim().ToLowerInvariant();
        var expectedFileFragment = expectedFileName.ToLowerInvariant();
        return expanded.Contains("\\windows\\system32\\", StringComparison.Ordinal) &&
               expanded.Contains(expectedFileFragment, StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns names into Id fragments: outer backslashes are trimmed, inner backslashes and spaces
    /// become dashes, and the result is lowercased. '\Microsoft\Windows\Shell\FamilySafetyMonitor'
    /// becomes 'microsoft-windows-shell-familysafetymonitor'.
    /// </summary>
    private static string GetStableId(string value)
    {
        return value.Trim('\\').Replace('\\', '-').Replace(' ', '-').ToLowerInvariant();
    }

    /// <summary>
    /// Record equality compares both fields, which lets Distinct in CreateWatchedChildTargets merge
    /// the name-based and SID-based entries for the same account. Either field may be empty.
    /// </summary>
    private sealed record WatchedChildTarget(string UserName, string Sid);
}
