/*
 * Turns a captured MachineSnapshot into a sorted DiagnosticReport about whether parental controls
 * on a Windows PC can be bypassed. Analyze runs a fixed series of independent checks: accounts,
 * the product's monitor and companion services, Windows event logs, SYSTEM-level tasks, services,
 * startup entries and WMI hooks, Windows Family Safety components, and accessibility binaries.
 * Each check appends DiagnosticFinding objects, with evidence and suggested repairs, to one shared
 * list. The checks share nothing else but the snapshot and the DiagnosticOptions, whose child
 * names and SIDs are expanded against captured local accounts to decide which accounts and events
 * concern the watched child. Command lines and event text are normalized to lower case before
 * substring pattern matching, and most checks cap how many findings they emit. At the end the
 * findings are ordered by severity and title and counted into a summary headline.
 */
using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Core;

/// <summary>
/// Holds no instance state. Analyze creates a fresh findings list per call, and every helper is
/// static, reading only the snapshot, the options and the static tables below.
/// </summary>
public sealed class KeeperDiagnosticAnalyzer : IDiagnosticAnalyzer
{
    /// <summary>
    /// Names of the monitor and companion services. IsManagedSolleTorKeeperSystemStart matches the
    /// internal and display names as substrings. The executable names must also appear in a
    /// service's command line before that service is exempted from the SYSTEM-start checks.
    /// </summary>
    private const string ProductServiceInternalName = "SolleTor.Keeper.MR";
    private const string ProductServiceDisplayName = "SolleTor Keeper MR";
    private const string ProductServiceExecutableName = "SolleTor.Keeper.MR.exe";
    /// <summary>
    /// The companion internal name also feeds IsSolleTorService, and it is the fallback repair
    /// target when the snapshot carries no companion service name.
    /// </summary>
    private const string CompanionServiceInternalName = "SolleTor.Keeper.RS";
    private const string CompanionServiceDisplayName = "SolleTor Keeper RS";
    private const string CompanionServiceExecutableName = "SolleTor.Keeper.RS.exe";

    /// <summary>
    /// Windows Family Safety binaries that GetMissingFamilySafetySystemFiles looks up by name,
    /// ignoring case. A name counts as missing when SystemFiles does not list it or lists it with
    /// Exists false. The missing list keeps this array's order.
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
    /// Exact task paths that AnalyzeFamilySafetyTasks expects to find, compared ignoring case. That
    /// method repeats the monitor path as a literal to pick out the task whose command must run
    /// WpcMon.exe, so a change here needs the same change there.
    /// </summary>
    private static readonly string[] RequiredFamilySafetyTaskPaths =
    [
        "\\Microsoft\\Windows\\Shell\\FamilySafetyMonitor",
        "\\Microsoft\\Windows\\Shell\\FamilySafetyRefreshTask"
    ];

    /// <summary>
    /// Keyed by a binary's file name, ignoring case. Each value lists the captured original names
    /// accepted for that binary besides its own name. Example: utilman.exe whose original name
    /// reads utilman2.exe passes, while sethc.exe whose original name reads cmd.exe matches neither
    /// its own name nor its list and is reported as tampered. A binary missing from this map passes
    /// only when its original name equals its file name.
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
    /// Lower-case substrings that GetRemoteManagementSignal searches for in the normalized name,
    /// display name and command line of auto-start or running services. Order only affects the
    /// report: the first keyword in this list that matches is the one quoted in the finding.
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

    /// <summary>
    /// One watched child identity built by CreateWatchedChildTargets. Either field can be an empty
    /// string when the snapshot cannot supply it. Record value equality lets Distinct drop
    /// identical pairs, and ContainsChildToken and ResolveWatchedChildAccount skip blank fields.
    /// </summary>
    private sealed record WatchedChildTarget(string UserName, string Sid);

    /// <summary>
    /// Entry point. A null options argument is replaced by a default instance, so the helpers can
    /// use options without null checks. Each analyzer only appends to the shared list and none
    /// reads another analyzer's findings. BuildSummary runs after the sort, so it sees the final
    /// order.
    /// </summary>
    public DiagnosticReport Analyze(MachineSnapshot snapshot, DiagnosticOptions? options = null)
    {
        options ??= new DiagnosticOptions();
        var findings = new List<DiagnosticFinding>();

        // The checks run in this fixed order but do not depend on each other. The order of the
        // report comes from the sort below, not from this sequence.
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

        // Sorts by severity rank descending, then by title ascending ignoring case. Example: with
        // a Warning (rank 2) as left and a Critical (rank 4) as right, 4.CompareTo(2) gives 1, so
        // the Critical finding comes first. Two Warnings tie on rank and fall through to the title
        // comparison.
        findings.Sort(static (left, right) =>
        {
            var severityOrder = GetSeverityRank(right.Severity).CompareTo(GetSeverityRank(left.Severity));
            return severityOrder != 0
                ? severityOrder
                : string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase);
        });

        // The report keeps the same list instance that was just sorted, and its summary is
        // computed from that order.
        return new DiagnosticReport
        {
            Snapshot = snapshot,
            Findings = findings,
            Summary = BuildSummary(findings)
        };
    }

    /// <summary>
    /// Walks each captured accessibility binary and emits at most one finding per file. A missing
    /// file is a Warning; a present file whose original name is not accepted is Critical. Both
    /// suggest the same sfc-scan action with target System, which HasTriedFamilySafetySystemFileSfc
    /// also counts as an earlier SFC attempt for Family Safety files.
    /// </summary>
    private static void AnalyzeAccessibilityBinaries(MachineSnapshot snapshot, List<DiagnosticFinding> findings)
    {
        foreach (var file in snapshot.Accessibility.Binaries)
        {
            if (!file.Exists)
            {
                // The id embeds the lower-cased file name, for example
                // accessibility-binary-missing-osk.exe, so each binary gets its own id.
                findings.Add(new DiagnosticFinding
                {
                    Id = $"accessibility-binary-missing-{GetStableId(file.Name)}",
                    Severity = FindingSeverity.Warning,
                    Category = FindingCategory.Security,
                    Title = "Accessibility binary missing",
                    Summary = $"The accessibility binary {file.Name} is missing from the system directory.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "File", Value = file.Path }
                    ],
                    SuggestedRepairs =
                    [
                        new RepairActionDefinition
                        {
                            ActionKey = "sfc-scan",
                            Title = "Scan and repair system files",
                            Description = $"Run the System File Checker to repair corrupted or missing system binaries.",
                            Target = "System",
                            CanExecuteLocally = true
                        }
                    ]
                });
            }
            else if (!IsExpectedAccessibilityOriginalFilename(file))
            {
                // Reached only for files that exist. A blank original name also lands here, and
                // the summary and evidence then show Unknown.
                findings.Add(new DiagnosticFinding
                {
                    Id = $"accessibility-binary-tampered-{GetStableId(file.Name)}",
                    Severity = FindingSeverity.Critical,
                    Category = FindingCategory.Security,
                    Title = "Accessibility binary tampered",
                    Summary = $"The accessibility binary {file.Name} appears to have been replaced (Original file name: {file.OriginalFilename ?? "Unknown"}). This is a common technique to bypass login screen protections.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "File", Value = file.Path },
                        new FindingEvidence { Label = "Original file name", Value = file.OriginalFilename ?? "Unknown" }
                    ],
                    SuggestedRepairs =
                    [
                        new RepairActionDefinition
                        {
                            ActionKey = "sfc-scan",
                            Title = "Scan and repair system files",
                            Description = $"Run the System File Checker to repair corrupted or tampered system binaries.",
                            Target = "System",
                            CanExecuteLocally = true
                        }
                    ]
                });
            }
        }
    }

    /// <summary>
    /// Accepts a file when its captured original name, reduced to a file name, equals the file's
    /// own name or one of the alternates in ExpectedAccessibilityOriginalFileNames, all ignoring
    /// case. A null or blank original name returns false, so a binary whose original name could not
    /// be read is reported the same way as a replaced one.
    /// </summary>
    private static bool IsExpectedAccessibilityOriginalFilename(SystemFileIntegrityInfo file)
    {
        if (string.IsNullOrWhiteSpace(file.OriginalFilename))
        {
            return false;
        }

        // Trimming and then Path.GetFileName let an original name recorded with a directory still
        // match. For example, folder\osk.exe reduces to osk.exe.
        var actualOriginalFilename = Path.GetFileName(file.OriginalFilename.Trim());
        if (string.Equals(actualOriginalFilename, file.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // TryGetValue fails for binaries outside the map, and those have no alternates to fall
        // back on.
        return ExpectedAccessibilityOriginalFileNames.TryGetValue(file.Name, out var expectedNames) &&
               expectedNames.Any(expected => string.Equals(actualOriginalFilename, expected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Looks only at the first local user that IsBuiltInAdministratorAccount accepts. An enabled
    /// account gives a Warning with disable and password repairs. Separately, a blank or
    /// not-required password gives an Information finding, so an enabled account with a blank
    /// password produces both findings.
    /// </summary>
    private static void AnalyzeAccounts(MachineSnapshot snapshot, List<DiagnosticFinding> findings)
    {
        var builtInAdministrator = snapshot.Accounts.LocalUsers.FirstOrDefault(IsBuiltInAdministratorAccount);
        if (builtInAdministrator is not null &&
            builtInAdministrator.IsEnabled)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "windows-built-in-administrator-enabled",
                Severity = FindingSeverity.Warning,
                Category = FindingCategory.Accounts,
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

        // The nullable flags must be explicitly true or false to trigger this finding, so null
        // (unknown) on both leaves it out. When one flag triggers and the other is null, the
        // evidence prints Unknown for the null one.
        if (builtInAdministrator is not null &&
            (builtInAdministrator.HasBlankPassword == true || builtInAdministrator.PasswordRequired == false))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "windows-built-in-administrator-password-needs-attention",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.Accounts,
                Title = "Built-in Administrator password needs attention",
                Summary = "Set a strong password for the built-in Windows 'Administrator' account, even if the account stays inactive.",
                Evidence =
                [
                    new FindingEvidence { Label = "Account", Value = builtInAdministrator.UserName },
                    new FindingEvidence
                    {
                        Label = "Password required",
                        Value = builtInAdministrator.PasswordRequired?.ToString() ?? "Unknown"
                    },
                    new FindingEvidence
                    {
                        Label = "Blank password accepted",
                        Value = builtInAdministrator.HasBlankPassword?.ToString() ?? "Unknown"
                    }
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

    /// <summary>
    /// Decides which configured child accounts exist and checks each one. With nothing configured
    /// it adds an Information finding and stops. If names or SIDs are configured but none matches a
    /// captured local account, it adds a Warning listing both sides and stops. Resolved accounts
    /// get per-account checks: a disabled account is a Warning and Administrators membership is
    /// Critical, and one account can produce both.
    /// </summary>
    private static void AnalyzeChildAccount(MachineSnapshot snapshot, DiagnosticOptions options, List<DiagnosticFinding> findings)
    {
        // Targets hold the names and SIDs from the options, plus the names and SIDs filled in from
        // matching local accounts.
        var watchedChildren = CreateWatchedChildTargets(snapshot, options);
        if (watchedChildren.Count == 0)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-child-account-not-selected",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.FamilySafety,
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

        // Several targets can resolve to one account, for example a name target and a SID target,
        // or two name spellings that differ only by case. DistinctBy keys on the SID, or on the
        // user name when the SID is missing, so each account is checked once.
        var matchedChildren = watchedChildren
            .Select(target => ResolveWatchedChildAccount(snapshot, target))
            .OfType<LocalUserAccount>()
            .DistinctBy(account => FirstNonEmpty(account.Sid ?? string.Empty, account.UserName))
            .ToList();

        if (matchedChildren.Count == 0)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-child-account-not-found",
                Severity = FindingSeverity.Warning,
                Category = FindingCategory.FamilySafety,
                Title = "Selected child account was not found",
                Summary = "The selected child account was not captured as a local Windows account on this machine.",
                Evidence =
                [
                    new FindingEvidence
                    {
                        // Shows each target's user name, or its SID when the name is empty.
                        Label = "Selected child account",
                        Value = string.Join(", ", watchedChildren.Select(target => FirstNonEmpty(target.UserName, target.Sid)))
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

        foreach (var configuredChild in matchedChildren)
        {
            if (!configuredChild.IsEnabled)
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = "family-safety-child-account-disabled",
                    Severity = FindingSeverity.Warning,
                    Category = FindingCategory.FamilySafety,
                    Title = "Selected child account is disabled",
                    Summary = $"The account '{configuredChild.UserName}' is disabled, so Family Safety cannot apply to that sign-in.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "Child account", Value = configuredChild.UserName },
                        new FindingEvidence { Label = "SID", Value = configuredChild.Sid ?? "Unavailable" }
                    ]
                });
            }

            // IsAdministrator comes from the snapshot, and the evidence lists the captured
            // Administrators membership to back it up.
            if (configuredChild.IsAdministrator)
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = "family-safety-child-account-is-admin",
                    Severity = FindingSeverity.Critical,
                    Category = FindingCategory.FamilySafety,
                    Title = "Child account can bypass SolleTor Keeper",
                    Summary = $"The account '{configuredChild.UserName}' is in the local Administrators group. Administrator rights can disable services, tasks, and browser/app controls.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "Child account", Value = configuredChild.UserName },
                        new FindingEvidence { Label = "SID", Value = configuredChild.Sid ?? "Unavailable" },
                        new FindingEvidence { Label = "Administrators group", Value = string.Join(", ", snapshot.Accounts.AdministratorMembers) }
                    ],
                    SuggestedRepairs =
                    [
                        new RepairActionDefinition
                        {
                            ActionKey = "remove-account-from-administrators",
                            Title = "Remove child account from Administrators",
                            Description = "Remove the child account from the local Administrators group so SolleTor Keeper controls cannot be bypassed with elevation.",
                            Target = configuredChild.UserName,
                            CanExecuteLocally = true
                        }
                    ]
                });
            }
        }
    }

    /// <summary>
    /// Builds at most one combined finding for the monitor and companion services. Evidence is
    /// gathered for both services whatever their state, but the finding is added only when at least
    /// one repair was queued, so healthy services leave no entry in the report.
    /// </summary>
    private static void AnalyzeKeeperServices(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings
    )
    {
        var productService = snapshot.MonitorService;
        // The repair target falls back from the captured service name to the configured monitor
        // service name, then to the built-in constant. FirstNonEmpty skips null and whitespace
        // values.
        var productName = FirstNonEmpty(
            productService.ServiceName,
            options.MonitorServiceName,
            ProductServiceInternalName
        );

        var companionService = snapshot.FamilySafety.CompanionService;
        // The companion has no option-supplied name, so only the captured name or the constant is
        // used.
        var companionName = FirstNonEmpty(
            companionService.ServiceName,
            CompanionServiceInternalName
        );

        var evidence = new List<FindingEvidence>();
        var repairs = new List<RepairActionDefinition>();

        // A service that is not installed gets only the install repair. Its start mode and running
        // state are not checked.
        if (!productService.IsInstalled)
        {
            evidence.Add(new FindingEvidence { Label = ProductServiceDisplayName, Value = "Not installed" });
            repairs.Add(new RepairActionDefinition
            {
                ActionKey = "install-monitor-service",
                Title = $"Install {ProductServiceDisplayName}",
                Description = $"Install and start {ProductServiceDisplayName}.",
                Target = productName,
                CanExecuteLocally = true
            });
        }
        else
        {
            evidence.Add(new FindingEvidence
            {
                Label = ProductServiceDisplayName,
                Value = BuildKeeperServiceEvidenceValue(productService, includeStartup: true)
            });

            // Uses the same Automatic, Auto or Auto Start test as the Family Safety service. Any
            // other text, including null, queues the automatic-startup repair.
            if (!IsExpectedFamilySafetyServiceStartMode(productService.StartMode))
            {
                repairs.Add(new RepairActionDefinition
                {
                    ActionKey = "set-monitor-service-automatic",
                    Title = $"Turn on {ProductServiceDisplayName} startup",
                    Description = $"Set {ProductServiceDisplayName} to automatic startup.",
                    Target = productName,
                    CanExecuteLocally = true
                });
            }

            // Status must equal Running, ignoring case. Null or any other state queues the start
            // repair.
            if (!string.Equals(productService.Status, "Running", StringComparison.OrdinalIgnoreCase))
            {
                repairs.Add(new RepairActionDefinition
                {
                    ActionKey = "start-monitor-service",
                    Title = $"Start {ProductServiceDisplayName}",
                    Description = $"Start {ProductServiceDisplayName}.",
                    Target = productName,
                    CanExecuteLocally = true
                });
            }
        }

        if (!companionService.IsInstalled)
        {
            evidence.Add(new FindingEvidence { Label = CompanionServiceDisplayName, Value = "Not installed" });
            repairs.Add(new RepairActionDefinition
            {
                ActionKey = "install-companion-service",
                Title = $"Install {CompanionServiceDisplayName}",
                Description = $"Install and start {CompanionServiceDisplayName} to protect SolleTor Keeper safeguards.",
                Target = companionName,
                CanExecuteLocally = true
            });
        }
        else
        {
            // The companion's evidence leaves out the startup mode, and no start-mode repair is
            // offered for it. Only its running state is checked.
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
                    Target = companionName,
                    CanExecuteLocally = true
                });
            }
        }

        // No repairs means both services are installed, the monitor starts automatically and both
        // are running.
        if (repairs.Count == 0)
        {
            return;
        }

        findings.Add(new DiagnosticFinding
        {
            Id = "solletor-keeper-services-not-ready",
            Severity = FindingSeverity.Warning,
            Category = FindingCategory.Services,
            Title = "SolleTor Keeper services are not ready",
            Summary = "SolleTor Keeper uses background services to enforce PC rules, restore safety settings, and keep selected child accounts protected.",
            Evidence = evidence,
            SuggestedRepairs = repairs
        });
    }

    /// <summary>
    /// Formats a service evidence value. Example: status Running with start mode Auto gives
    /// "Running; startup: Auto", while includeStartup false gives just "Running". Null fields print
    /// Unknown.
    /// </summary>
    private static string BuildKeeperServiceEvidenceValue(ServiceSnapshot service, bool includeStartup)
    {
        var runningState = service.Status ?? "Unknown";
        if (!includeStartup)
        {
            return runningState;
        }

        return $"{runningState}; startup: {service.StartMode ?? "Unknown"}";
    }

    /// <summary>
    /// Turns captured event-log data into findings, with a separate cap for each kind: one per read
    /// error, 5 cleared logs, 10 administrator-group additions, 10 special-privilege logons and 10
    /// admin-tool launches by the child, and 5 audit policy changes. Up to 15 service changes are
    /// folded into one finding. Account-control events, automation events and SYSTEM re-elevation
    /// correlation are handed to their own methods, which read the same event list. Take follows
    /// the snapshot's event order unless the method sorts first.
    /// </summary>
    private static void AnalyzeSystemLogs(MachineSnapshot snapshot, DiagnosticOptions options, List<DiagnosticFinding> findings)
    {
        // A failed Security log read rates Warning and any other log rates Information. Ids use
        // the stable log name, so each log gets its own id.
        foreach (var readError in snapshot.SystemLogs.ReadErrors)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = $"system-log-read-failed-{GetStableId(readError.LogName)}",
                Severity = string.Equals(readError.LogName, "Security", StringComparison.OrdinalIgnoreCase)
                    ? FindingSeverity.Warning
                    : FindingSeverity.Information,
                Category = FindingCategory.Security,
                Title = "Windows event log could not be reviewed",
                Summary = $"The {readError.LogName} event log could not be read. Run SolleTor Keeper as an administrator to include protected audit evidence.",
                Evidence =
                [
                    new FindingEvidence { Label = "Log", Value = readError.LogName },
                    new FindingEvidence { Label = "Read error", Value = readError.Message }
                ]
            });
        }

        // Ids combine the log name with the event time, so clears of different logs, or of one log
        // at different times, stay separate.
        foreach (var systemEvent in snapshot.SystemLogs.Events.Where(IsEventLogCleared).Take(5))
        {
            findings.Add(CreateEventFinding(
                systemEvent,
                $"system-log-cleared-{GetStableId(systemEvent.LogName)}-{GetEventTimeId(systemEvent)}",
                FindingSeverity.Critical,
                "Windows audit history was cleared",
                "A Windows event log was cleared recently. Clearing audit history can hide changes to accounts, services, or Family Safety components."));
        }

        // Only events that are both an administrator-group change and an add event are passed on
        // here.
        foreach (var systemEvent in snapshot.SystemLogs.Events
                     .Where(systemEvent => IsAdministratorGroupChange(systemEvent) && IsAdministratorGroupAddEvent(systemEvent))
                     .Take(10))
        {
            findings.Add(CreateAdministratorGroupChangeFinding(snapshot, options, systemEvent));
        }

        // The severity of the special-privilege findings depends only on whether the account named
        // by ExpectedChildUserName is captured as an administrator. The watched name and SID lists
        // are not consulted here, and a missing or blank expected name gives false.
        var childHasAdministratorRights = snapshot.Accounts.LocalUsers
            .FirstOrDefault(account => MatchesOptionalUserName(account.UserName, options.ExpectedChildUserName))?
            .IsAdministrator ?? false;

        // The child can be the actor or the target of the special-privilege event. The finding is
        // Critical when the child is currently an administrator and a Warning otherwise.
        foreach (var systemEvent in snapshot.SystemLogs.Events
                     .Where(systemEvent => IsSpecialPrivilegeEventForChild(snapshot, systemEvent, options))
                     .Take(10))
        {
            findings.Add(CreateEventFinding(
                systemEvent,
                $"child-special-privileges-{GetEventTimeId(systemEvent)}",
                childHasAdministratorRights ? FindingSeverity.Critical : FindingSeverity.Warning,
                "Child account received administrator privileges",
                "Windows recorded a logon with special privileges for the child account. This usually means the account is administrator-equivalent."));
        }

        // Covers only process events by the child whose executable file name is on the
        // administrative tool list. Ids add the stable process path, so launches of different
        // tools in the same second stay apart.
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

        // Only appends, so running it here changes nothing but the list order before sorting.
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

        // The product's own service installs, start-mode changes and starts are filtered out
        // before Take(15), so they do not use up the cap.
        var serviceChanges = snapshot.SystemLogs.Events
            .Where(IsServiceInstallOrChangeEvent)
            .Where(systemEvent => !IsSolleTorOperationalServiceEvent(systemEvent))
            .Take(15)
            .ToList();
        if (serviceChanges.Count > 0)
        {
            // Critical when any kept service name contains Wpc or Family and is not one of the
            // product's own services; Warning otherwise.
            var hasFamilySafetyEvent = serviceChanges.Any(e => IsFamilySafetyService(e.ServiceName));
            // The single finding's id uses the first kept event's time. Each evidence line is
            // labelled with the service name; event 7040 reads "Start mode changed", every other
            // kept event reads "Service installed", and the actor falls back to System.
            findings.Add(new DiagnosticFinding
            {
                Id = $"system-services-changed-{GetEventTimeId(serviceChanges[0])}",
                Severity = hasFamilySafetyEvent ? FindingSeverity.Critical : FindingSeverity.Warning,
                Category = FindingCategory.Security,
                Title = "System services were changed recently",
                Summary = hasFamilySafetyEvent
                    ? "There were system services changes including Microsoft Family Safety. Confirm this was an authorized maintenance action."
                    : "There were system services changes. Services can run with administrator-level privileges.",
                Evidence = serviceChanges
                    .Select(e => new FindingEvidence
                    {
                        Label = FirstNonEmpty(e.ServiceName, "Unknown Service"),
                        Value = $"[{(e.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown")}] {(e.EventId == 7040 ? "Start mode changed" : "Service installed")} by {FirstNonEmpty(e.ActorUserName, "System")}"
                    })
                    .ToList()
            });
        }

        // Both methods read the full event list again, without the caps used above.
        AnalyzeSuspiciousAutomationEvents(snapshot, options, findings);
        AnalyzeChildAdminPersistenceCorrelation(snapshot, options, findings);
    }

    /// <summary>
    /// Collects account create and change events whose actor is the watched child or whose changed
    /// account resolves to a captured local user. It drops routine changes that someone other than
    /// the child makes to a healthy managed child, then keeps the newest 10. Events with a null
    /// time sort last in this descending order. Events by the child form one Warning summary. The
    /// rest form a second summary only when they touch an administrator account or an account that
    /// is not a managed child.
    /// </summary>
    private static void AnalyzeAccountControlEvents(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings
    )
    {
        var events = snapshot.SystemLogs.Events
            .Where(IsAccountControlChangeEvent)
            .Where(systemEvent => IsRelevantAccountControlEvent(snapshot, systemEvent, options))
            .Where(systemEvent => !IsBenignManagedChildAccountSetupEvent(snapshot, systemEvent, options))
            .OrderByDescending(systemEvent => systemEvent.CreatedUtc)
            .Take(10)
            .ToList();

        if (events.Count == 0)
        {
            return;
        }

        // The split is on the actor, not on the changed account, so the child changing any local
        // account lands here.
        var childEvents = events
            .Where(systemEvent => MatchesConfiguredChildName(snapshot, systemEvent.ActorUserName, options))
            .ToList();

        if (childEvents.Count > 0)
        {
            findings.Add(CreateAccountControlSummaryFinding(
                snapshot,
                options,
                childEvents,
                "child-account-control-changed",
                FindingSeverity.Warning,
                "Child account changed Windows account settings",
                "Windows recorded the watched child account creating or changing local account settings. This can indicate an attempt to create a separate sign-in or bypass managed-account controls."));
        }

        // Except leaves the events whose actor is not the child.
        var riskyEvents = events
            .Except(childEvents)
            .Where(systemEvent => IsRiskyAccountControlEvent(snapshot, systemEvent, options))
            .ToList();

        if (riskyEvents.Count > 0)
        {
            findings.Add(CreateAccountControlSummaryFinding(
                snapshot,
                options,
                riskyEvents,
                "account-control-changed-risk",
                FindingSeverity.Warning,
                "Windows account was created or changed",
                "Windows recorded local account creation or account setting changes for accounts that are not currently managed as standard child accounts. A separate account can bypass Family Safety if it is not managed."));
        }
    }

    /// <summary>
    /// An event is relevant when the child is the actor or when the changed account resolves to a
    /// captured local user. Events about uncaptured accounts, by anyone other than the child, are
    /// dropped.
    /// </summary>
    private static bool IsRelevantAccountControlEvent(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent,
        DiagnosticOptions options
    )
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
    /// True only when the event targets a configured child, the actor is someone else, and the
    /// changed account is either not captured or is enabled and not an administrator. Such events
    /// are removed before any finding is built. A child changing its own account is never benign,
    /// and neither is a change that leaves the child disabled or an administrator.
    /// </summary>
    private static bool IsBenignManagedChildAccountSetupEvent(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent,
        DiagnosticOptions options
    )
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
    /// Called only for events whose actor is not the child. An event is risky when the changed
    /// account is a captured administrator, or when it targets anything other than a configured
    /// child. A managed child left disabled but not an administrator therefore passes the benign
    /// filter above and still produces no finding here.
    /// </summary>
    private static bool IsRiskyAccountControlEvent(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent,
        DiagnosticOptions options
    )
    {
        var changedAccount = ResolveChangedLocalAccount(snapshot, systemEvent);
        if (changedAccount is not null && changedAccount.IsAdministrator)
        {
            return true;
        }

        return !IsConfiguredChildEventTarget(snapshot, systemEvent, options);
    }

    /// <summary>
    /// Builds one Accounts finding from a non-empty event list; both callers check Count before
    /// calling. The first event anchors the id, and because the caller sorted descending it is the
    /// newest. Up to 5 events become evidence lines naming the changed account, the actor, whether
    /// the target is the managed child and whether it is an administrator. Example: with 8 events,
    /// 5 lines are added, followed by a line saying 3 more were captured.
    /// </summary>
    private static DiagnosticFinding CreateAccountControlSummaryFinding(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        IReadOnlyList<SystemEventInfo> accountEvents,
        string idPrefix,
        FindingSeverity severity,
        string title,
        string summary
    )
    {
        var anchorEvent = accountEvents[0];
        var evidence = accountEvents
            .Take(5)
            .Select(systemEvent =>
            {
                var changedAccount = ResolveChangedLocalAccount(snapshot, systemEvent);
                var scope = IsConfiguredChildEventTarget(snapshot, systemEvent, options)
                    ? "managed child"
                    : "unmanaged/local";
                var adminMarker = changedAccount?.IsAdministrator == true ? ", administrator" : string.Empty;

                return new FindingEvidence
                {
                    Label = $"Event {systemEvent.EventId}",
                    Value = $"{systemEvent.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"}: {FirstNonEmpty(ResolveChangedAccount(snapshot, systemEvent), "Unknown")} changed by {FirstNonEmpty(systemEvent.ActorUserName, "Unknown")} ({scope}{adminMarker})"
                };
            })
            .ToList();

        // evidence.Count is the number of event lines here, at most 5, so the difference counts
        // the events left out.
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
            Id = $"{idPrefix}-{GetEventTimeId(anchorEvent)}",
            Severity = severity,
            Category = FindingCategory.Accounts,
            Title = title,
            Summary = summary,
            Evidence = evidence
        };
    }

    /// <summary>
    /// Flags Task Scheduler, PowerShell and process events whose combined text holds a
    /// privilege-grant pattern, newest first, up to 10, all Critical. The evidence kind feeds both
    /// the id segment and the title. For example, a task event gives an id starting
    /// automation-admin-grant-task-.
    /// </summary>
    private static void AnalyzeSuspiciousAutomationEvents(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings
    )
    {
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        foreach (var systemEvent in snapshot.SystemLogs.Events
            .Where(systemEvent =>
                (IsTaskSchedulerEvent(systemEvent) || IsPowerShellEvent(systemEvent) || systemEvent.EventId == 4688) &&
                ContainsActionableAutomationSignal(systemEvent, childTargets))
            .OrderByDescending(systemEvent => systemEvent.CreatedUtc)
            .Take(10))
        {
            findings.Add(CreateEventFinding(
                systemEvent,
                $"automation-admin-grant-{GetStableId(GetPersistenceEvidenceKind(systemEvent))}-{GetEventTimeId(systemEvent)}",
                FindingSeverity.Critical,
                $"{GetPersistenceEvidenceKind(systemEvent)} activity can grant administrator access",
                "Windows recorded automation or command execution that appears able to change local administrator membership. Review and remove the related task, script, or startup hook if it was not installed by the parent."));
        }
    }

    /// <summary>
    /// Correlates each time SYSTEM added a watched child to an administrator group with
    /// persistence-style events captured within 10 minutes, taking the newest 5 additions. Nothing
    /// runs when no child is configured. Each addition becomes a Critical finding with up to 8
    /// nearby events ranked by FindNearbyPersistenceEvents, or with a note suggesting command-line
    /// auditing when none were found.
    /// </summary>
    private static void AnalyzeChildAdminPersistenceCorrelation(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings
    )
    {
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        if (childTargets.Count == 0)
        {
            return;
        }

        // The actor must be one of the exact SYSTEM spellings that RunsAsSystem accepts. An
        // addition made by a named account is covered only by
        // CreateAdministratorGroupChangeFinding.
        foreach (var systemEvent in snapshot.SystemLogs.Events
            .Where(systemEvent =>
                IsAdministratorGroupAddEvent(systemEvent) &&
                IsConfiguredChildEventTarget(snapshot, systemEvent, options) &&
                RunsAsSystem(systemEvent.ActorUserName))
            .OrderByDescending(systemEvent => systemEvent.CreatedUtc)
            .Take(5))
        {
            var nearbyEvents = FindNearbyPersistenceEvents(snapshot, systemEvent, childTargets).ToList();
            var evidence = new List<FindingEvidence>
            {
                new()
                {
                    // The changed account falls back from the resolved local name to the event's
                    // target name, then its member SID, then a fixed label.
                    Label = "Administrator change",
                    Value = $"{FirstNonEmpty(ResolveChangedAccount(snapshot, systemEvent), systemEvent.TargetUserName, systemEvent.MemberSid, "Watched child")} was added to Administrators"
                },
                new()
                {
                    Label = "Changed by",
                    Value = FirstNonEmpty(systemEvent.ActorUserName, "Unknown")
                },
                new()
                {
                    Label = "Time",
                    Value = systemEvent.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"
                }
            };

            if (nearbyEvents.Count == 0)
            {
                evidence.Add(new FindingEvidence
                {
                    Label = "Nearby automation",
                    Value = "No Task Scheduler, PowerShell, service, or process event was captured within 10 minutes. Enable process command-line auditing if this keeps happening."
                });
            }
            else
            {
                evidence.AddRange(nearbyEvents.Take(8).Select(CreateNearbyPersistenceEvidence));
            }

            findings.Add(new DiagnosticFinding
            {
                Id = $"child-admin-system-correlation-{GetEventTimeId(systemEvent)}",
                Severity = FindingSeverity.Critical,
                Category = FindingCategory.Security,
                Title = "Child account was re-elevated by SYSTEM",
                Summary = "Windows recorded SYSTEM adding the watched child account to Administrators. Review the nearby automation evidence to identify the task, service, PowerShell command, or startup hook that performed it.",
                Evidence = evidence
            });
        }
    }

    /// <summary>
    /// Returns events within 10 minutes before or after the anchor that are persistence-style. It
    /// leaves out the anchor itself, events without a time and the product's own service events.
    /// High-value events come first (true sorts ahead in descending order), then the events closest
    /// in time. An anchor without a time gives an empty sequence. The result is lazy, so callers
    /// materialize it.
    /// </summary>
    private static IEnumerable<SystemEventInfo> FindNearbyPersistenceEvents(
        MachineSnapshot snapshot,
        SystemEventInfo anchorEvent,
        IReadOnlyCollection<WatchedChildTarget> childTargets
    )
    {
        if (anchorEvent.CreatedUtc is null)
        {
            return Array.Empty<SystemEventInfo>();
        }

        var anchorTime = anchorEvent.CreatedUtc.Value;
        return snapshot.SystemLogs.Events
            .Where(candidate =>
                candidate != anchorEvent &&
                candidate.CreatedUtc is not null &&
                Math.Abs((candidate.CreatedUtc.Value - anchorTime).TotalMinutes) <= 10 &&
                !IsSolleTorOperationalServiceEvent(candidate) &&
                IsPersistenceEvidenceEvent(candidate, childTargets))
            .OrderByDescending(candidate => IsHighValuePersistenceEvidence(candidate, childTargets))
            .ThenBy(candidate => Math.Abs((candidate.CreatedUtc!.Value - anchorTime).TotalSeconds));
    }

    /// <summary>
    /// Shows the most specific detail available: service name, then command line, then process
    /// name, then target user, then the message cut to 240 characters.
    /// </summary>
    private static FindingEvidence CreateNearbyPersistenceEvidence(SystemEventInfo systemEvent)
    {
        var kind = GetPersistenceEvidenceKind(systemEvent);
        var details = FirstNonEmpty(
            systemEvent.ServiceName,
            systemEvent.ProcessCommandLine,
            systemEvent.ProcessName,
            systemEvent.TargetUserName,
            TruncateForFinding(systemEvent.Message, 240),
            "No details available");

        return new FindingEvidence
        {
            Label = $"Nearby {kind}",
            Value = $"[{systemEvent.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"}] Event {systemEvent.EventId}: {details}"
        };
    }

    /// <summary>
    /// Task, PowerShell and service events always count. Plain process events count only when their
    /// text looks high-value, which keeps routine process launches out of the correlation.
    /// </summary>
    private static bool IsPersistenceEvidenceEvent(
        SystemEventInfo systemEvent,
        IReadOnlyCollection<WatchedChildTarget> childTargets
    )
    {
        return IsTaskSchedulerEvent(systemEvent) ||
               IsPowerShellEvent(systemEvent) ||
               IsServiceInstallOrChangeEvent(systemEvent) ||
               IsServiceStartEvent(systemEvent) ||
               (systemEvent.EventId == 4688 && IsHighValuePersistenceEvidence(systemEvent, childTargets));
    }

    /// <summary>
    /// Joins the service name, process name, command line and message into one lower-cased string;
    /// null fields join as empty text. The string is accepted when it holds a grant pattern or any
    /// listed shell, account or scheduling keyword. The keywords are broad, so most shell launches
    /// qualify, but this only admits and ranks nearby evidence and does not raise findings by
    /// itself.
    /// </summary>
    private static bool IsHighValuePersistenceEvidence(
        SystemEventInfo systemEvent,
        IReadOnlyCollection<WatchedChildTarget> childTargets
    )
    {
        var searchable = NormalizeCommandLineForInspection(string.Join(
            ' ',
            [
                systemEvent.ServiceName,
                systemEvent.ProcessName,
                systemEvent.ProcessCommandLine,
                systemEvent.Message
            ]));

        return ContainsWatchedChildPrivilegeGrantPattern(searchable, childTargets) ||
               ContainsPrivilegeGrantPattern(searchable) ||
               ContainsAny(
                   searchable,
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
    /// Narrower than IsHighValuePersistenceEvidence: only privilege-grant patterns count, because a
    /// match here turns an event straight into a Critical finding.
    /// </summary>
    private static bool ContainsActionableAutomationSignal(
        SystemEventInfo systemEvent,
        IReadOnlyCollection<WatchedChildTarget> childTargets
    )
    {
        var searchable = NormalizeCommandLineForInspection(string.Join(
            ' ',
            [
                systemEvent.ServiceName,
                systemEvent.ProcessName,
                systemEvent.ProcessCommandLine,
                systemEvent.Message
            ]));

        return ContainsWatchedChildPrivilegeGrantPattern(searchable, childTargets) ||
               ContainsPrivilegeGrantPattern(searchable);
    }

    /// <summary>
    /// The checks run in this order, so an event that is both a Task Scheduler and a PowerShell
    /// event reports task. Service install, change and start all map to service, and anything else
    /// maps to process.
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
    /// Emits one finding per surface, for at most 25 surfaces from the snapshot, with an id keyed
    /// by surface type and name.
    /// </summary>
    private static void AnalyzePrivilegeEscalationSurfaces(MachineSnapshot snapshot, List<DiagnosticFinding> findings)
    {
        foreach (var surface in snapshot.PrivilegeEscalation.Surfaces.Take(25))
        {
            // If it has a suspicious command line, it's high risk automatically
            var isSuspicious = surface.RiskReason.Contains("suspicious", StringComparison.OrdinalIgnoreCase);
            
            // A risk reason containing "suspicious" gives Critical. Otherwise a surface that both
            // runs elevated and is writable by standard users gives Warning, and every other
            // combination gives Information.
            var severity = isSuspicious ? FindingSeverity.Critical
                : surface.RunsElevated && surface.IsWritableByStandardUsers ? FindingSeverity.Warning
                : surface.RunsElevated || surface.IsWritableByStandardUsers ? FindingSeverity.Information
                : FindingSeverity.Information;

            // The title and summary tell apart suspicious commands, elevated writable paths and
            // non-elevated machine-wide paths. Blank evidence fields are replaced with Unknown,
            // Unavailable or Not detected.
            findings.Add(new DiagnosticFinding
            {
                Id = $"privilege-escalation-surface-{GetStableId(surface.SurfaceType)}-{GetStableId(surface.Name)}",
                Severity = severity,
                Category = FindingCategory.Security,
                Title = isSuspicious
                    ? "Suspicious elevated command detected"
                    : surface.RunsElevated
                        ? "Administrator-level startup path is writable"
                        : "Machine-wide startup path is writable",
                Summary = isSuspicious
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

    /// <summary>
    /// Scans enabled SYSTEM scheduled tasks and then auto-start or running SYSTEM services,
    /// classifying each command line with ClassifySuspiciousSystemCommand. Each scan stops after 15
    /// findings.
    /// </summary>
    private static void AnalyzeSuspiciousSystemRunPersistence(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings
    )
    {
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        var findingsAdded = 0;
        foreach (var task in snapshot.Persistence.ScheduledTasks.Where(task => task.IsEnabled && RunsAsSystem(task.RunAsUser)))
        {
            // The SMB cleanup tasks recognised by IsKnownWindowsMaintenanceTask are skipped before
            // classification.
            if (IsKnownWindowsMaintenanceTask(task))
            {
                continue;
            }

            var classification = ClassifySuspiciousSystemCommand(task.CommandLine, childTargets);
            // A hidden task triggered at startup or logon that launches a shell or script host
            // becomes a Warning even when its command has no other suspicious trait.
            if (!classification.IsSuspicious && IsHiddenStartupOrLogonShellTask(task))
            {
                classification = (
                    true,
                    FindingSeverity.Warning,
                    "Hidden SYSTEM task triggers at startup or logon and uses a shell or script host.");
            }

            if (!classification.IsSuspicious)
            {
                continue;
            }

            // The id keys on the first non-empty of task path, name and command line, made stable
            // by GetStableId.
            findings.Add(new DiagnosticFinding
            {
                Id = $"suspicious-system-scheduled-task-{GetStableId(FirstNonEmpty(task.Path, task.Name, task.CommandLine))}",
                Severity = classification.Severity,
                Category = FindingCategory.Security,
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
                    new FindingEvidence { Label = "Why flagged", Value = classification.Reason }
                ]
            });
            findingsAdded++;

            if (findingsAdded >= 15)
            {
                break;
            }
        }

        // Reset so the service scan gets its own cap of 15.
        findingsAdded = 0;
        foreach (var systemStart in snapshot.Persistence.SystemStarts.Where(start =>
                     RunsAsSystem(start.RunAsUser) && IsAutoOrRunningSystemStart(start)))
        {
            // Skips only the monitor and companion services whose command line also names their
            // own executable.
            if (IsManagedSolleTorKeeperSystemStart(systemStart))
            {
                continue;
            }

            var classification = ClassifySuspiciousSystemCommand(systemStart.CommandLine, childTargets);
            if (!classification.IsSuspicious)
            {
                continue;
            }

            findings.Add(new DiagnosticFinding
            {
                Id = $"suspicious-system-service-start-{GetStableId(FirstNonEmpty(systemStart.Name, systemStart.DisplayName, systemStart.CommandLine))}",
                Severity = classification.Severity,
                Category = FindingCategory.Security,
                Title = "Suspicious SYSTEM service start",
                Summary = "This service runs as SYSTEM and starts from a user-controlled location or uses a command pattern commonly used to restore administrator access.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service", Value = FirstNonEmpty(systemStart.Name, systemStart.DisplayName, "Unknown") },
                    new FindingEvidence { Label = "Display name", Value = FirstNonEmpty(systemStart.DisplayName, systemStart.Name, "Unknown") },
                    new FindingEvidence { Label = "Runs as", Value = systemStart.RunAsUser },
                    new FindingEvidence { Label = "Startup mode", Value = string.IsNullOrWhiteSpace(systemStart.StartMode) ? "Unknown" : systemStart.StartMode! },
                    new FindingEvidence { Label = "State", Value = string.IsNullOrWhiteSpace(systemStart.State) ? "Unknown" : systemStart.State! },
                    new FindingEvidence { Label = "Command", Value = string.IsNullOrWhiteSpace(systemStart.CommandLine) ? "Unavailable" : systemStart.CommandLine },
                    new FindingEvidence { Label = "Why flagged", Value = classification.Reason }
                ]
            });
            findingsAdded++;

            if (findingsAdded >= 15)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Checks every startup entry's command and source. A command with a privilege-grant pattern is
    /// Critical whatever its source. A shell or script host combined with an encoded, downloaded,
    /// hidden or bypass pattern is a Warning only when the source is machine-wide or belongs to a
    /// watched child. At most 15 findings are added.
    /// </summary>
    private static void AnalyzeSuspiciousStartupPersistence(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings
    )
    {
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        var findingsAdded = 0;
        foreach (var startupEntry in snapshot.Persistence.StartupEntries)
        {
            // Both texts are normalized to lower case because the pattern helpers compare
            // ordinally against lower-case fragments.
            var searchableCommand = NormalizeCommandLineForInspection(startupEntry.CommandLine);
            var searchableSource = NormalizeCommandLineForInspection(startupEntry.Source);
            // Example: a source under LocalMachine counts, and so does a per-user source whose
            // text contains the child's SID; another user's entry does not.
            var machineWideOrChildSource = IsMachineWideStartupSource(searchableSource) ||
                                           SourceMatchesWatchedChild(searchableSource, childTargets);
            var hasPrivilegeGrant = ContainsWatchedChildPrivilegeGrantPattern(searchableCommand, childTargets) ||
                                    ContainsPrivilegeGrantPattern(searchableCommand);

            var hasShellBypass = UsesShellOrScriptHost(searchableCommand) &&
                                 ContainsSuspiciousScriptPattern(searchableCommand) &&
                                 machineWideOrChildSource;
            if (!hasPrivilegeGrant && !hasShellBypass)
            {
                continue;
            }

            // The id combines the stable source and entry name.
            findings.Add(new DiagnosticFinding
            {
                Id = $"suspicious-startup-entry-{GetStableId(startupEntry.Source)}-{GetStableId(startupEntry.Name)}",
                Severity = hasPrivilegeGrant ? FindingSeverity.Critical : FindingSeverity.Warning,
                Category = FindingCategory.Security,
                Title = "Suspicious startup entry",
                Summary = hasPrivilegeGrant
                    ? "A startup entry appears able to create users, enable Administrator, or change local administrator membership."
                    : "A startup entry for a machine-wide or watched child account location launches a hidden or bypass-style shell command.",
                Evidence =
                [
                    new FindingEvidence { Label = "Entry", Value = FirstNonEmpty(startupEntry.Name, "Unknown") },
                    new FindingEvidence { Label = "Source", Value = FirstNonEmpty(startupEntry.Source, "Unknown") },
                    new FindingEvidence { Label = "Command", Value = FirstNonEmpty(startupEntry.CommandLine, "Unavailable") },
                    new FindingEvidence
                    {
                        Label = "Why flagged",
                        Value = hasPrivilegeGrant
                            ? "Startup command uses a local-account or administrator-group command pattern."
                            : "Startup command uses hidden, encoded, downloaded, or execution-policy-bypass script execution."
                    }
                ]
            });
            findingsAdded++;

            if (findingsAdded >= 15)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Reviews WMI persistence entries that are executable consumers or carry an actionable signal.
    /// It keeps only those that ClassifySuspiciousSystemCommand flags or that still hold a grant
    /// pattern or a user-controlled runnable. A consumer that runs a script through a shell from a
    /// trusted folder passes the first filter but is dropped here. Severity comes from the
    /// classification, otherwise Warning, and at most 15 findings are added.
    /// </summary>
    private static void AnalyzeWmiPersistence(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings
    )
    {
        var childTargets = CreateWatchedChildTargets(snapshot, options);
        var findingsAdded = 0;
        foreach (var entry in snapshot.Persistence.WmiPersistence.Where(entry =>
                     IsExecutableWmiConsumer(entry) || ContainsActionableWmiSignal(entry, childTargets)))
        {
            // The classifier gets the joined surface type, name, command, query and details, so a
            // pattern in the query or details counts too.
            var searchableText = BuildWmiSearchText(entry);
            var classification = ClassifySuspiciousSystemCommand(searchableText, childTargets);
            if (!classification.IsSuspicious && !ContainsActionableWmiSignal(entry, childTargets))
            {
                continue;
            }

            var severity = classification.IsSuspicious ? classification.Severity : FindingSeverity.Warning;
            var reason = classification.IsSuspicious
                ? classification.Reason
                : "WMI event subscription launches command or script code and should be verified.";

            // The id falls back to the whole search text when the entry has no name.
            findings.Add(new DiagnosticFinding
            {
                Id = $"wmi-persistence-{GetStableId(entry.SurfaceType)}-{GetStableId(FirstNonEmpty(entry.Name, searchableText, "unknown"))}",
                Severity = severity,
                Category = FindingCategory.Security,
                Title = "WMI startup hook should be reviewed",
                Summary = "A WMI event subscription can run commands without a visible startup entry or scheduled task. Review this hook and remove it if it is not expected.",
                Evidence =
                [
                    new FindingEvidence { Label = "Surface", Value = FirstNonEmpty(entry.SurfaceType, "WMI") },
                    new FindingEvidence { Label = "Name", Value = FirstNonEmpty(entry.Name, "Unknown") },
                    new FindingEvidence { Label = "Command", Value = FirstNonEmpty(entry.CommandLine, "Unavailable") },
                    new FindingEvidence { Label = "Query", Value = FirstNonEmpty(entry.Query, "Unavailable") },
                    new FindingEvidence { Label = "Why flagged", Value = reason }
                ]
            });
            findingsAdded++;

            if (findingsAdded >= 15)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Unlike the SYSTEM checks, this covers every auto-start or running service whatever account
    /// it runs as. It flags services whose name, display name or command contains a remote-access
    /// keyword, each as a Warning, at most 10.
    /// </summary>
    private static void AnalyzeRemoteManagementPersistence(
        MachineSnapshot snapshot,
        List<DiagnosticFinding> findings
    )
    {
        var findingsAdded = 0;
        foreach (var systemStart in snapshot.Persistence.SystemStarts.Where(start => IsAutoOrRunningSystemStart(start)))
        {
            var keywordMatch = GetRemoteManagementSignal(systemStart);
            if (string.IsNullOrWhiteSpace(keywordMatch))
            {
                continue;
            }

            findings.Add(new DiagnosticFinding
            {
                Id = $"remote-access-service-{GetStableId(FirstNonEmpty(systemStart.Name, systemStart.DisplayName, systemStart.CommandLine))}",
                Severity = FindingSeverity.Warning,
                Category = FindingCategory.Security,
                Title = "Remote access service should be reviewed",
                Summary = "A remote access or remote management service is installed and can run in the background. If this was not intentionally installed by the parent, remove it and review recent administrator changes.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service", Value = FirstNonEmpty(systemStart.Name, systemStart.DisplayName, "Unknown") },
                    new FindingEvidence { Label = "Display name", Value = FirstNonEmpty(systemStart.DisplayName, systemStart.Name, "Unknown") },
                    new FindingEvidence { Label = "Startup mode", Value = FirstNonEmpty(systemStart.StartMode, "Unknown") },
                    new FindingEvidence { Label = "State", Value = FirstNonEmpty(systemStart.State, "Unknown") },
                    new FindingEvidence { Label = "Command", Value = FirstNonEmpty(systemStart.CommandLine, "Unavailable") },
                    new FindingEvidence { Label = "Why flagged", Value = keywordMatch }
                ]
            });
            findingsAdded++;

            if (findingsAdded >= 10)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Reports on the Windows Parental Controls service. A missing service produces one Information
    /// finding with registry, file and baseline evidence, and the method returns. Otherwise a
    /// Disabled start mode and any other non-automatic mode give mutually exclusive Information
    /// findings, a state other than Running adds another, and a service DLL path outside System32
    /// or not naming WpcDesktopMonSvc.dll is Critical. A disabled, stopped service therefore yields
    /// two findings.
    /// </summary>
    private static void AnalyzeFamilySafetyService(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        var familySafety = snapshot.FamilySafety;
        var service = familySafety.ParentalControlsService;

        if (!service.IsInstalled)
        {
            var missingFiles = GetMissingFamilySafetySystemFiles(familySafety);
            // The baseline time is shown in local time with the short "g" format, or as "unknown
            // time" when none was captured.
            var baselineCapturedText = familySafety.ParentalControlsServiceRegistryBaselineCapturedAtUtc is { } baselineCapturedAtUtc
                ? baselineCapturedAtUtc.LocalDateTime.ToString("g")
                : "unknown time";
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-service-missing",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.FamilySafety,
                Title = "Windows Family Safety service is not installed",
                Summary = "The Windows Parental Controls service 'WpcMonSvc' was not found. This is optional if SolleTor Keeper is the primary parental control on this PC.",
                Evidence =
                [
                    new FindingEvidence { Label = "Expected service", Value = "WpcMonSvc" },
                    new FindingEvidence { Label = "Service registry key", Value = familySafety.ParentalControlsServiceRegistryKeyExists ? "Present at " + familySafety.ParentalControlsServiceRegistryKeyPath : "Missing at " + familySafety.ParentalControlsServiceRegistryKeyPath },
                    new FindingEvidence { Label = "Family Safety files", Value = missingFiles.Count == 0 ? "Required Windows Family Safety files are present." : "Missing: " + string.Join(", ", missingFiles) },
                    new FindingEvidence { Label = "Captured service baseline", Value = BuildFamilySafetyServiceRegistryBaselineText(familySafety, baselineCapturedText) }
                ]
            });
            return;
        }

        // Disabled is matched before the general automatic test so it gets its own wording.
        if (string.Equals(service.StartMode, "Disabled", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-service-disabled",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.FamilySafety,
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
                Category = FindingCategory.FamilySafety,
                Title = "Windows Family Safety service startup is not automatic",
                Summary = "The Windows Parental Controls service startup mode is '" + (service.StartMode ?? "Unknown") + "'. SolleTor Keeper does not require this service; turn on service auto-start only if you still use Windows Family Safety.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service", Value = service.ServiceName },
                    new FindingEvidence { Label = "Startup mode", Value = service.StartMode ?? "Unknown" }
                ]
            });
        }

        if (!string.Equals(service.Status, "Running", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-service-not-running",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.FamilySafety,
                Title = "Windows Family Safety service is not running",
                Summary = "The Windows Parental Controls service is currently '" + (service.Status ?? "Unknown") + "'. This is optional if SolleTor Keeper is the primary parental control on this PC.",
                Evidence =
                [
                    new FindingEvidence { Label = "Service", Value = service.ServiceName },
                    new FindingEvidence { Label = "Startup mode", Value = service.StartMode ?? "Unknown" },
                    new FindingEvidence { Label = "Service DLL", Value = familySafety.ParentalControlsServiceDllPath ?? "Unavailable" }
                ]
            });
        }

        // A blank DLL path skips this check; AnalyzeFamilySafetyServiceRegistry reports a blank
        // value when the registry key exists.
        if (!string.IsNullOrWhiteSpace(familySafety.ParentalControlsServiceDllPath) &&
            !LooksLikeSystemFamilySafetyPath(familySafety.ParentalControlsServiceDllPath, "WpcDesktopMonSvc.dll"))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-service-dll-tampered",
                Severity = FindingSeverity.Critical,
                Category = FindingCategory.FamilySafety,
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

    /// <summary>
    /// Registry-level partner of AnalyzeFamilySafetyService. A missing service key gives one
    /// Information finding and returns. An existing key without a captured ServiceDll value gives
    /// another. Both use BuildFamilySafetyServiceRegistryEvidence. A missing key can appear next to
    /// the missing-service finding, so both may be reported at once.
    /// </summary>
    private static void AnalyzeFamilySafetyServiceRegistry(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        List<DiagnosticFinding> findings)
    {
        var familySafety = snapshot.FamilySafety;

        if (!familySafety.ParentalControlsServiceRegistryKeyExists)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-service-registry-missing",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.FamilySafety,
                Title = "Windows Family Safety service registry is missing",
                Summary = "The Windows service registry key for WpcMonSvc is missing. This is optional if SolleTor Keeper is the primary parental control on this PC.",
                Evidence = BuildFamilySafetyServiceRegistryEvidence(familySafety)
            });
            return;
        }

        if (string.IsNullOrWhiteSpace(familySafety.ParentalControlsServiceDllPath))
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-service-registry-incomplete",
                Severity = FindingSeverity.Information,
                Category = FindingCategory.FamilySafety,
                Title = "Windows Family Safety service registry is incomplete",
                Summary = "The WpcMonSvc service registry key exists, but the ServiceDll value was not captured. SolleTor Keeper does not require this service unless you still use Windows Family Safety.",
                Evidence = BuildFamilySafetyServiceRegistryEvidence(familySafety)
            });
        }
    }

    /// <summary>
    /// Evidence lines: whether the key is present, with its path; the DLL value or Unavailable;
    /// which required files are missing; and the baseline text.
    /// </summary>
    private static List<FindingEvidence> BuildFamilySafetyServiceRegistryEvidence(FamilySafetySnapshot familySafety)
    {
        var missingFiles = GetMissingFamilySafetySystemFiles(familySafety);
        var baselineCapturedText = familySafety.ParentalControlsServiceRegistryBaselineCapturedAtUtc is { } baselineCapturedAtUtc
            ? baselineCapturedAtUtc.LocalDateTime.ToString("g")
            : "unknown time";

        return
        [
            new FindingEvidence { Label = "Service registry key", Value = familySafety.ParentalControlsServiceRegistryKeyExists ? "Present at " + familySafety.ParentalControlsServiceRegistryKeyPath : "Missing at " + familySafety.ParentalControlsServiceRegistryKeyPath },
            new FindingEvidence { Label = "Service DLL", Value = string.IsNullOrWhiteSpace(familySafety.ParentalControlsServiceDllPath) ? "Unavailable" : familySafety.ParentalControlsServiceDllPath },
            new FindingEvidence { Label = "Family Safety core files", Value = missingFiles.Count == 0 ? "Required Windows Family Safety files are present." : "Missing: " + string.Join(", ", missingFiles) },
            new FindingEvidence { Label = "Captured service baseline", Value = BuildFamilySafetyServiceRegistryBaselineText(familySafety, baselineCapturedText) }
        ];
    }

    /// <summary>
    /// Chooses between two repairs. When every required file is present it offers to recreate the
    /// service registry entry from known defaults. When any file is missing it offers only the file
    /// repair, whose SFC or DISM step depends on the repair history.
    /// </summary>
    private static List<RepairActionDefinition> BuildFamilySafetyServiceRegistryRepairs(
        FamilySafetySnapshot familySafety,
        DiagnosticOptions options)
    {
        var repairs = new List<RepairActionDefinition>();
        var missingFiles = GetMissingFamilySafetySystemFiles(familySafety);

        if (missingFiles.Count == 0)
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

        if (missingFiles.Count > 0)
        {
            repairs.Add(BuildFamilySafetySystemFileRepair(options));
        }

        return repairs;
    }

    /// <summary>
    /// Three outcomes: no baseline; a baseline from a different Windows build, which the text says
    /// will not be used; or a matching baseline with its build and capture time. A blank build
    /// string prints "unknown Windows build".
    /// </summary>
    private static string BuildFamilySafetyServiceRegistryBaselineText(FamilySafetySnapshot familySafety, string baselineCapturedText)
    {
        if (!familySafety.ParentalControlsServiceRegistryBaselineExists)
        {
            return "No captured baseline is available. The repair can recreate WpcMonSvc from known Windows service defaults.";
        }

        var baselineWindowsBuild = string.IsNullOrWhiteSpace(familySafety.ParentalControlsServiceRegistryBaselineWindowsBuild)
            ? "unknown Windows build"
            : familySafety.ParentalControlsServiceRegistryBaselineWindowsBuild;

        if (!familySafety.ParentalControlsServiceRegistryBaselineMatchesWindowsBuild)
        {
            return $"Available for a different Windows build ({baselineWindowsBuild}, captured {baselineCapturedText}); the repair will use known Windows service defaults instead.";
        }

        return $"Available ({baselineWindowsBuild}, captured {baselineCapturedText})";
    }

    /// <summary>
    /// For each required task path, a missing task is a Warning and the other checks are skipped
    /// for it, and a disabled task is a Warning with an enable repair. For the monitor task only, a
    /// command that does not point to WpcMon.exe under System32 is Critical; this is checked even
    /// when the task is disabled, and a blank command skips it.
    /// </summary>
    private static void AnalyzeFamilySafetyTasks(MachineSnapshot snapshot, List<DiagnosticFinding> findings)
    {
        foreach (var requiredTaskPath in RequiredFamilySafetyTaskPaths)
        {
            // Matches the full path exactly, ignoring case; a task with the same name in another
            // folder does not count.
            var task = snapshot.FamilySafety.ScheduledTasks.FirstOrDefault(candidate =>
                string.Equals(candidate.Path, requiredTaskPath, StringComparison.OrdinalIgnoreCase));

            if (task is null)
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = $"family-safety-task-missing-{GetStableId(requiredTaskPath)}",
                    Severity = FindingSeverity.Warning,
                    Category = FindingCategory.FamilySafety,
                    Title = "Windows Family Safety scheduled task is missing",
                    Summary = $"The optional Windows Family Safety task '{requiredTaskPath}' was not captured.",
                    Evidence =
                    [
                        new FindingEvidence { Label = "Expected task", Value = requiredTaskPath }
                    ]
                });
                continue;
            }

            if (!task.IsEnabled)
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = $"family-safety-task-disabled-{GetStableId(requiredTaskPath)}",
                    Severity = FindingSeverity.Warning,
                    Category = FindingCategory.FamilySafety,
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

            if (string.Equals(
                    requiredTaskPath,
                    "\\Microsoft\\Windows\\Shell\\FamilySafetyMonitor",
                    StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(task.CommandLine) &&
                !LooksLikeSystemFamilySafetyPath(task.CommandLine, "WpcMon.exe"))
            {
                findings.Add(new DiagnosticFinding
                {
                    Id = "family-safety-monitor-task-command-unexpected",
                    Severity = FindingSeverity.Critical,
                    Category = FindingCategory.FamilySafety,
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

    /// <summary>
    /// Adds one Critical finding listing every missing required file, or nothing when all are
    /// present. SystemFiles must not hold two names that are equal ignoring case, because
    /// ToDictionary throws on duplicate keys, here and in GetMissingFamilySafetySystemFiles.
    /// </summary>
    private static void AnalyzeFamilySafetySystemFiles(MachineSnapshot snapshot, DiagnosticOptions options, List<DiagnosticFinding> findings)
    {
        var familySafety = snapshot.FamilySafety;
        var filesByName = familySafety.SystemFiles.ToDictionary(
            (file) => file.Name,
            StringComparer.OrdinalIgnoreCase);

        var missingFiles = GetMissingFamilySafetySystemFiles(familySafety);

        if (missingFiles.Count == 0)
        {
            return;
        }

        // Evidence shows the captured path for files the snapshot lists as not existing, and the
        // bare name for files it did not list at all.
        findings.Add(new DiagnosticFinding
        {
            Id = "family-safety-system-files-missing",
            Severity = FindingSeverity.Critical,
            Category = FindingCategory.FamilySafety,
            Title = "Windows Family Safety system files are missing",
            Summary = "One or more Windows Parental Controls binaries are missing from System32. Family Safety components may be damaged.",
            Evidence = missingFiles
                .Select((fileName) => new FindingEvidence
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
    /// Escalates the advice. The first time it suggests an SFC scan; once
    /// HasTriedFamilySafetySystemFileSfc finds an earlier sfc-scan in the repair history, it
    /// suggests the DISM-based component repair instead. Both repairs target
    /// FamilySafetySystemFiles.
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

    /// <summary>
    /// Counts any recorded sfc-scan whose target is FamilySafetySystemFiles, WpcMonSvc or System,
    /// ignoring case; the result of that run is not examined. System is the target the
    /// accessibility repairs use, so an SFC run offered there also switches this advice to DISM.
    /// </summary>
    private static bool HasTriedFamilySafetySystemFileSfc(DiagnosticOptions options)
    {
        return options.RepairHistory.Any(result =>
            string.Equals(result.ActionKey, "sfc-scan", StringComparison.OrdinalIgnoreCase) &&
            (
                string.Equals(result.Target, "FamilySafetySystemFiles", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(result.Target, "WpcMonSvc", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(result.Target, "System", StringComparison.OrdinalIgnoreCase)
            ));
    }

    /// <summary>
    /// Returns the required file names, in RequiredFamilySafetyFiles order, that are not captured
    /// or are captured with Exists false. Example: if WpcMon.exe is absent from the snapshot and
    /// Wpc.dll is captured as not existing, the result is Wpc.dll, WpcMon.exe.
    /// </summary>
    private static List<string> GetMissingFamilySafetySystemFiles(FamilySafetySnapshot familySafety)
    {
        var filesByName = familySafety.SystemFiles.ToDictionary(
            (file) => file.Name,
            StringComparer.OrdinalIgnoreCase);

        return RequiredFamilySafetyFiles
            .Where((fileName) =>
                !filesByName.TryGetValue(fileName, out var file) ||
                !file.Exists)
            .ToList();
    }

    /// <summary>
    /// Only a missing key is reported; its contents are not inspected.
    /// </summary>
    private static void AnalyzeFamilySafetyRegistry(MachineSnapshot snapshot, List<DiagnosticFinding> findings)
    {
        if (!snapshot.FamilySafety.ParentalControlsRegistryKeyExists)
        {
            findings.Add(new DiagnosticFinding
            {
                Id = "family-safety-parental-controls-registry-missing",
                Severity = FindingSeverity.Warning,
                Category = FindingCategory.FamilySafety,
                Title = "Microsoft Family Safety registry configuration is missing",
                Summary = "The Windows Parental Controls configuration registry key was not found. This can indicate a damaged or removed Family Safety component.",
                Evidence =
                [
                    new FindingEvidence
                    {
                        Label = "Registry key",
                        Value = snapshot.FamilySafety.ParentalControlsRegistryKeyPath
                    }
                ]
            });
        }
    }

    /// <summary>
    /// Shared layout for single-event Security findings: log, numeric ID, local time, actor, the
    /// most specific target available and the formatted message, with placeholders for blank
    /// values.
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
            Category = FindingCategory.Security,
            Title = title,
            Summary = summary,
            Evidence =
            [
                new FindingEvidence { Label = "Log", Value = systemEvent.LogName },
                new FindingEvidence { Label = "Event ID", Value = systemEvent.EventId.ToString() },
                new FindingEvidence { Label = "Time", Value = systemEvent.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown" },
                new FindingEvidence { Label = "Actor", Value = string.IsNullOrWhiteSpace(systemEvent.ActorUserName) ? "Unknown" : systemEvent.ActorUserName },
                new FindingEvidence
                {
                    Label = "Target",
                    Value = FirstNonEmpty(
                        systemEvent.TargetUserName,
                        systemEvent.TargetGroupName,
                        systemEvent.ServiceName,
                        systemEvent.ProcessName,
                        "Unknown")
                },
                new FindingEvidence
                {
                    Label = "Message",
                    Value = string.IsNullOrWhiteSpace(systemEvent.Message) ? "No formatted message available." : systemEvent.Message
                }
            ]
        };
    }

    /// <summary>
    /// Builds the finding for one administrator-group event. It is Critical only when the event is
    /// an add, targets a configured child and the snapshot still shows that account as an
    /// administrator; otherwise it is a Warning. Title, summary and id follow the same choice, and
    /// the id encodes added or removed, the changed account and the event time.
    /// </summary>
    private static DiagnosticFinding CreateAdministratorGroupChangeFinding(
        MachineSnapshot snapshot,
        DiagnosticOptions options,
        SystemEventInfo systemEvent
    )
    {
        var changedAccountName = ResolveChangedAccount(snapshot, systemEvent);
        // The administrator flag comes from the current snapshot, so an account that is no longer
        // in Administrators lowers the finding to Warning.
        var changedAccount = snapshot.Accounts.LocalUsers.FirstOrDefault(u => MatchesUserName(u.UserName, changedAccountName));
        var managedChild = IsConfiguredChildEventTarget(snapshot, systemEvent, options);
        var isAdd = IsAdministratorGroupAddEvent(systemEvent);
        var changedAccountIsAdministrator = changedAccount?.IsAdministrator == true;
        // Looks for a process event by the same actor within 10 minutes, to show which tool made
        // the change.
        var processEvent = FindNearbyProcessEvent(snapshot, systemEvent);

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
                Value = FirstNonEmpty(changedAccountName, systemEvent.TargetUserName, systemEvent.MemberName, "Unknown")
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

        // The member SID is added only when the event carries one.
        if (!string.IsNullOrWhiteSpace(systemEvent.MemberSid))
        {
            evidence.Add(new FindingEvidence
            {
                Label = "Changed account SID",
                Value = systemEvent.MemberSid
            });
        }

        if (processEvent is not null)
        {
            evidence.Add(new FindingEvidence
            {
                Label = "Nearby process",
                Value = FirstNonEmpty(processEvent.ProcessCommandLine, processEvent.ProcessName)
            });
            evidence.Add(new FindingEvidence
            {
                Label = "Process event time",
                Value = processEvent.CreatedUtc?.LocalDateTime.ToString("g") ?? "Unknown"
            });
        }
        else
        {
            // When no process event matches, the evidence says so instead of leaving the line out.
            evidence.Add(new FindingEvidence
            {
                Label = "Nearby process",
                Value = "No matching process creation event was captured. Windows may not have process command-line auditing enabled."
            });
        }

        return new DiagnosticFinding
        {
            Id = $"admin-group-{(isAdd ? "added" : "removed")}-{GetStableId(FirstNonEmpty(changedAccountName, systemEvent.TargetUserName, systemEvent.MemberSid, "unknown"))}-{GetEventTimeId(systemEvent)}",
            Severity = isAdd && managedChild && changedAccountIsAdministrator ? FindingSeverity.Critical : FindingSeverity.Warning,
            Category = FindingCategory.Accounts,
            Title = isAdd && managedChild && changedAccountIsAdministrator ? "Child account was made administrator" : isAdd ? "Account was added to Administrators" : "Account was removed from Administrators",
            Summary = isAdd && managedChild && changedAccountIsAdministrator
                ? "Windows recorded the child account being added to an administrator group. The evidence below shows which account made the change and, when available, the nearby tool that was launched."
                : isAdd
                    ? "Windows recorded an account being added to an administrator group. Review the evidence below to identify which account made the change and whether it explains the bypass."
                    : "Windows recorded an administrator group removal. This helps reconstruct the account-rights timeline.",
            Evidence = evidence
        };
    }

    private static (bool IsSuspicious, FindingSeverity Severity, string Reason) ClassifySuspiciousSystemCommand(
        string? commandLine,
        IReadOnlyCollection<WatchedChildTarget>? childTargets = null
    )
    {
        var searchable = NormalizeCommandLineForInspection(commandLine);

        if (string.IsNullOrWhiteSpace(searchable))
        {
            return (false, FindingSeverity.Information, string.Empty);
        }

        // A null target list is replaced with an empty array, for which
        // ContainsWatchedChildPrivilegeGrantPattern returns false.
        if (ContainsWatchedChildPrivilegeGrantPattern(
                searchable,
                childTargets ?? Array.Empty<WatchedChildTarget>()))
        {
            return (true, FindingSeverity.Critical, "SYSTEM command appears to grant administrator rights to a watched child account.");
        }

        if (ReferencesUserControlledRunnable(searchable))
        {
            return (true, FindingSeverity.Critical, "SYSTEM command runs an executable or script from a user profile, Temp, Downloads, Public, or recycle-bin path.");
        }

        if (ContainsPrivilegeGrantPattern(searchable))
        {
            return (true, FindingSeverity.Critical, "SYSTEM command appears to create users, change administrator-group membership, or enable an administrator account.");
        }

        if (UsesShellOrScriptHost(searchable) && ContainsSuspiciousScriptPattern(searchable))
        {
            return (true, FindingSeverity.Warning, "SYSTEM command uses a shell or script host with encoded, downloaded, hidden, or inline execution.");
        }

        // A script run through a shell only counts when the arguments after the shell mention neither a
        // Windows system directory nor Program Files, so the shell's own full path does not make the
        // script trusted.
        if (UsesShellOrScriptHost(searchable) && ReferencesScriptFile(searchable) && !ReferencesTrustedProgramPath(GetTextAfterShellOrScriptHost(searchable)))
        {
            return (true, FindingSeverity.Warning, "SYSTEM command runs a script through a shell or script host outside Windows and Program Files.");
        }

        return (false, FindingSeverity.Information, string.Empty);
    }

    /// <summary>
    /// Builds the watched-child identity list. Configured names (the expected child plus the
    /// watched list) and SIDs are trimmed and de-duplicated ignoring case. Every local user that
    /// matches any of them then adds its own user name and SID, linking the two forms. Each name is
    /// paired with the SID of its first matching local user and each SID with the matching user's
    /// name, with empty strings where no account matches.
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

        foreach (var account in snapshot.Accounts.LocalUsers)
        {
            // Names match ignoring any domain prefix; SIDs match exactly, ignoring case.
            var matchesName = names.Any(name => MatchesUserName(account.UserName, name));
            var matchesSid = !string.IsNullOrWhiteSpace(account.Sid) && sids.Contains(account.Sid);

            if (!matchesName && !matchesSid)
            {
                continue;
            }

            // Example: option name child plus a local account child with SID S-A adds S-A. An
            // option SID S-B with no local account stays as a SID-only entry.
            names.Add(account.UserName);
            if (!string.IsNullOrWhiteSpace(account.Sid))
            {
                sids.Add(account.Sid);
            }
        }

        // Continuing the example: name child gives (child, S-A), SID S-A gives (child, S-A) and
        // S-B gives (empty, S-B). Distinct uses case-sensitive record equality, so the first two
        // collapse and two targets remain.
        return names
            .Select(name => new WatchedChildTarget(name, snapshot.Accounts.LocalUsers.FirstOrDefault(candidate =>
                MatchesUserName(candidate.UserName, name))?.Sid ?? string.Empty))
            .Concat(sids.Select(sid => new WatchedChildTarget(
                snapshot.Accounts.LocalUsers.FirstOrDefault(candidate =>
                    string.Equals(candidate.Sid, sid, StringComparison.OrdinalIgnoreCase))?.UserName ?? string.Empty,
                sid)))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Prefers an exact SID match, ignoring case, and falls back to a user-name match that ignores
    /// any domain prefix. Returns null when neither finds a captured account.
    /// </summary>
    private static LocalUserAccount? ResolveWatchedChildAccount(
        MachineSnapshot snapshot,
        WatchedChildTarget target
    )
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
            : snapshot.Accounts.LocalUsers.FirstOrDefault(account =>
                MatchesUserName(account.UserName, target.UserName));
    }

    /// <summary>
    /// Prepares text for ordinal substring checks: expands environment variables, turns forward
    /// slashes into backslashes, trims and lower-cases, and turns null into an empty string. The
    /// slash conversion turns switches such as /add into \add, which is why ContainsCommandSwitch
    /// and ContainsAdministratorEnablePattern also look for the backslash form.
    /// </summary>
    private static string NormalizeCommandLineForInspection(string? commandLine)
    {
        return Environment.ExpandEnvironmentVariables(commandLine ?? string.Empty)
            .Replace('/', '\\')
            .Trim()
            .ToLowerInvariant();
    }

    /// <summary>
    /// Accepts only these three spellings, ignoring case; null and any other account name return
    /// false.
    /// </summary>
    private static bool RunsAsSystem(string? value)
    {
        return string.Equals(value, "SYSTEM", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "LocalSystem", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A service qualifies when it is running now or set to start automatically in any of the three
    /// spellings; a stopped manual service does not.
    /// </summary>
    private static bool IsAutoOrRunningSystemStart(SystemStartInfo systemStart)
    {
        return string.Equals(systemStart.State, "Running", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemStart.StartMode, "Auto", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemStart.StartMode, "Automatic", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemStart.StartMode, "Auto Start", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring tests, ignoring case, for profile, app data, downloads, desktop, temp, public and
    /// recycle-bin folders, plus the unexpanded variable forms.
    /// </summary>
    private static bool ReferencesUserControlledPath(string? value)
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

    private static bool ReferencesUserControlledRunnable(string? value)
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
    /// Expects lower-case input, since every test is ordinal against lower-case fragments; callers
    /// pass normalized text. It matches: a localgroup administrators command with an add switch,
    /// Add-LocalGroupMember naming administrators, New-LocalUser, enabling the Administrator
    /// account, or schtasks creating something that mentions system. Example: net localgroup
    /// administrators child /add normalizes to ... \add and matches the first rule.
    /// </summary>
    private static bool ContainsPrivilegeGrantPattern(string? value)
    {
        return (value.Contains("localgroup administrators", StringComparison.Ordinal) && ContainsCommandSwitch(value, "add")) ||
               (value.Contains("add-localgroupmember", StringComparison.Ordinal) && value.Contains("administrators", StringComparison.Ordinal)) ||
               value.Contains("new-localuser", StringComparison.Ordinal) ||
               ContainsAdministratorEnablePattern(value) ||
               (value.Contains("schtasks", StringComparison.Ordinal) && ContainsCommandSwitch(value, "create") && value.Contains("system", StringComparison.Ordinal));
    }

    /// <summary>
    /// The leading space keeps a switch from matching inside a longer word; the /, \ and - prefixes
    /// are all accepted.
    /// </summary>
    private static bool ContainsCommandSwitch(string? value, string switchName)
    {
        return value.Contains(" /" + switchName, StringComparison.Ordinal) ||
               value.Contains(" \\" + switchName, StringComparison.Ordinal) ||
               value.Contains(" -" + switchName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Needs one of the three net spellings followed by "user administrator", and an active:yes
    /// switch in either slash form.
    /// </summary>
    private static bool ContainsAdministratorEnablePattern(string? value)
    {
        return (value.Contains("net user administrator", StringComparison.Ordinal) ||
                value.Contains("net.exe user administrator", StringComparison.Ordinal) ||
                value.Contains("net1.exe user administrator", StringComparison.Ordinal)) &&
               (value.Contains("/active:yes", StringComparison.Ordinal) ||
                value.Contains("\\active:yes", StringComparison.Ordinal));
    }

    /// <summary>
    /// A subset of ContainsPrivilegeGrantPattern: the grant pattern must be present and the text
    /// must also contain a watched child's user name or SID. With no targets it returns false.
    /// </summary>
    private static bool ContainsWatchedChildPrivilegeGrantPattern(
        string? value,
        IReadOnlyCollection<WatchedChildTarget> childTargets
    )
    {
        return childTargets.Count > 0 &&
               ContainsPrivilegeGrantPattern(value) &&
               childTargets.Any(target =>
                   ContainsChildToken(value, target.UserName) ||
                   ContainsChildToken(value, target.Sid));
    }

    /// <summary>
    /// Blank tokens return false; otherwise an empty name or SID would be found in any text. The
    /// token is normalized like the text so that the ordinal comparison lines up.
    /// </summary>
    private static bool ContainsChildToken(string? value, string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var normalized = NormalizeCommandLineForInspection(token);
        return value.Contains(normalized, StringComparison.Ordinal);
    }

    /// <summary>
    /// True for hidden tasks whose command uses a shell or script host and that have at least one
    /// trigger description containing Startup or Logon, ignoring case.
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

    /// <summary>
    /// Exempts the two named SMB cleanup task paths outright. Any other task under the SMB folder
    /// is exempt only when its normalized command runs the expected script under the system32
    /// PowerShell modules folder. The path falls back to the task name when it is blank.
    /// </summary>
    private static bool IsKnownWindowsMaintenanceTask(ScheduledTaskInfo task)
    {
        var path = FirstNonEmpty(task.Path, task.Name);
        if (string.Equals(path, "\\Microsoft\\Windows\\SMB\\UninstallSMB1ClientTask", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "\\Microsoft\\Windows\\SMB\\UninstallSMB1ServerTask", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var command = NormalizeCommandLineForInspection(task.CommandLine);
        return path.StartsWith("\\Microsoft\\Windows\\SMB\\", StringComparison.OrdinalIgnoreCase) &&
               command.Contains(@"\windows\system32\windowspowershell\v1.0\modules\smbshare\disableunusedsmb1.ps1", StringComparison.Ordinal);
    }

    /// <summary>
    /// A WMI entry counts as executable only when its surface type mentions "consumer" and its
    /// joined text uses a shell host, names a script file or holds a grant pattern.
    /// </summary>
    private static bool IsExecutableWmiConsumer(WmiPersistenceInfo entry)
    {
        return entry.SurfaceType.Contains("consumer", StringComparison.OrdinalIgnoreCase) &&
               (UsesShellOrScriptHost(NormalizeCommandLineForInspection(BuildWmiSearchText(entry))) ||
                ReferencesScriptFile(NormalizeCommandLineForInspection(BuildWmiSearchText(entry))) ||
                ContainsPrivilegeGrantPattern(NormalizeCommandLineForInspection(BuildWmiSearchText(entry))));
    }

    /// <summary>
    /// Signals strong enough to justify a WMI finding on their own: a grant pattern, a
    /// child-targeted grant or a runnable in a user-controlled folder.
    /// </summary>
    private static bool ContainsActionableWmiSignal(
        WmiPersistenceInfo entry,
        IReadOnlyCollection<WatchedChildTarget> childTargets
    )
    {
        var searchable = NormalizeCommandLineForInspection(BuildWmiSearchText(entry));
        return ContainsPrivilegeGrantPattern(searchable) ||
               ContainsWatchedChildPrivilegeGrantPattern(searchable, childTargets) ||
               ReferencesUserControlledRunnable(searchable);
    }

    /// <summary>
    /// Null fields are written as empty text, so blank parts only leave extra spaces.
    /// </summary>
    private static string BuildWmiSearchText(WmiPersistenceInfo entry)
    {
        return string.Join(
            ' ',
            entry.SurfaceType,
            entry.Name,
            entry.CommandLine,
            entry.Query,
            entry.Details);
    }

    /// <summary>
    /// Returns a reason string naming the first keyword found, or an empty string when nothing
    /// matches or the text belongs to the product's own services. The caller treats the empty
    /// result as no match.
    /// </summary>
    private static string GetRemoteManagementSignal(SystemStartInfo systemStart)
    {
        var searchable = NormalizeCommandLineForInspection(string.Join(' ', systemStart.Name, systemStart.DisplayName, systemStart.CommandLine));
        if (string.IsNullOrWhiteSpace(searchable) || IsSolleTorService(searchable))
        {
            return string.Empty;
        }

        var keywordMatch = RemoteManagementKeywords.FirstOrDefault(keyword => searchable.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        return string.IsNullOrWhiteSpace(keywordMatch)
            ? string.Empty
            : "Service name or command line matches remote access keyword '" + keywordMatch + "'.";
    }

    /// <summary>
    /// Executable names treated as shells or script hosts. They are matched as substrings anywhere
    /// in the text, and GetTextAfterShellOrScriptHost also uses them to find where the arguments
    /// begin.
    /// </summary>
    private static readonly string[] ShellAndScriptHosts =
    [
        "powershell.exe",
        "pwsh.exe",
        "cmd.exe",
        "wscript.exe",
        "cscript.exe",
        "mshta.exe",
        "rundll32.exe",
        "regsvr32.exe",
        "bitsadmin.exe",
        "certutil.exe"
    ];

    private static bool UsesShellOrScriptHost(string? value)
    {
        return ContainsAny(value, ShellAndScriptHosts);
    }

    /// <summary>
    /// Fragments with surrounding spaces need those spaces in the text. For example, " -enc " only
    /// matches when followed by a space, so -encodedcommand is listed separately.
    /// </summary>
    private static bool ContainsSuspiciousScriptPattern(string? value)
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
    /// Any mention of a script extension counts, wherever it appears in the text.
    /// </summary>
    private static bool ReferencesScriptFile(string? value)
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
    /// Folders treated as trusted when they appear after the shell in a command; the test is a
    /// substring match, ignoring case.
    /// </summary>
    private static bool ReferencesTrustedProgramPath(string? value)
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
        // Example: for c:\windows\system32\cmd.exe \c c:\tools\a.bat, the furthest host ending is
        // just after cmd.exe, leaving " \c c:\tools\a.bat", which names no trusted folder. If no
        // host occurs, end stays 0 and the whole text is returned.
        foreach (var host in ShellAndScriptHosts)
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
    /// Expects lower-case text. Matches sources that mention the local-machine hive or the common
    /// startup folder.
    /// </summary>
    private static bool IsMachineWideStartupSource(string source)
    {
        return source.Contains("localmachine", StringComparison.Ordinal) ||
               source.Contains("commonstartupfolder", StringComparison.Ordinal);
    }

    /// <summary>
    /// A per-user source counts when it contains a watched child's user name or SID.
    /// </summary>
    private static bool SourceMatchesWatchedChild(string source, IReadOnlyCollection<WatchedChildTarget> childTargets)
    {
        return childTargets.Any(target =>
            ContainsChildToken(source, target.UserName) ||
            ContainsChildToken(source, target.Sid));
    }

    /// <summary>
    /// Case-insensitive substring test that is true when any fragment occurs in the value.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] fragments)
    {
        return fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A cleared log means event 1102 in Security or event 104 in System; the same IDs in other
    /// logs do not count.
    /// </summary>
    private static bool IsEventLogCleared(SystemEventInfo systemEvent)
    {
        return (string.Equals(systemEvent.LogName, "Security", StringComparison.OrdinalIgnoreCase) &&
                systemEvent.EventId == 1102) ||
               (string.Equals(systemEvent.LogName, "System", StringComparison.OrdinalIgnoreCase) &&
                systemEvent.EventId == 104);
    }

    /// <summary>
    /// Requires one of the listed group-change IDs plus a reference to an administrator group in
    /// the group name or, failing that, in the message.
    /// </summary>
    private static bool IsAdministratorGroupChange(SystemEventInfo systemEvent)
    {
        var isGroupChange = systemEvent.EventId is 4728 or 4729 or 4732 or 4733 or 4756 or 4757;
        return isGroupChange && (
            ContainsAdministratorGroup(systemEvent.TargetGroupName) ||
            ContainsAdministratorGroup(systemEvent.Message));
    }

    /// <summary>
    /// The subset of the group-change IDs that this analyzer treats as additions; the others in
    /// that list are removals.
    /// </summary>
    private static bool IsAdministratorGroupAddEvent(SystemEventInfo systemEvent)
    {
        return systemEvent.EventId is 4728 or 4732 or 4756;
    }

    /// <summary>
    /// Event 4672 with the child as either actor or target.
    /// </summary>
    private static bool IsSpecialPrivilegeEventForChild(MachineSnapshot snapshot, SystemEventInfo systemEvent, DiagnosticOptions options)
    {
        return systemEvent.EventId == 4672 &&
               (MatchesConfiguredChildName(snapshot, systemEvent.ActorUserName, options) ||
                MatchesConfiguredChildName(snapshot, systemEvent.TargetUserName, options));
    }

    /// <summary>
    /// A process event by the child whose file name is on the administrative tool list; events
    /// without a process name are ignored.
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
    /// Compares only the file-name part of the path, ignoring case, against a fixed list of shells,
    /// account, registry, service and task tools, and management consoles.
    /// </summary>
    private static bool IsAdministrativeProcessName(string? processPath)
    {
        var processName = Path.GetFileName(processPath);
        return processName.Equals("cmd.exe", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("pwsh.exe", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("net.exe", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("net1.exe", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("runas.exe", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("reg.exe", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("sc.exe", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("schtasks.exe", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("lusrmgr.msc", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("compmgmt.msc", StringComparison.OrdinalIgnoreCase) ||
               processName.Equals("mmc.exe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAccountControlChangeEvent(SystemEventInfo systemEvent)
    {
        return systemEvent.EventId is 4720 or 4722 or 4738 or 4740;
    }

    private static bool IsAuditPolicyChangeEvent(SystemEventInfo systemEvent)
    {
        return systemEvent.EventId == 4719;
    }

    /// <summary>
    /// Install and start-mode events. The evidence wording in AnalyzeSystemLogs separates 7040 from
    /// the other two.
    /// </summary>
    private static bool IsServiceInstallOrChangeEvent(SystemEventInfo systemEvent)
    {
        return systemEvent.EventId is 4697 or 7040 or 7045;
    }

    /// <summary>
    /// A System-log 7036 event whose message mentions "running", ignoring case.
    /// </summary>
    private static bool IsServiceStartEvent(SystemEventInfo systemEvent)
    {
        return string.Equals(systemEvent.LogName, "System", StringComparison.OrdinalIgnoreCase) &&
               systemEvent.EventId == 7036 &&
               systemEvent.Message.Contains("running", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only service install, change and start events can be exempted. The product check runs on the
    /// service name, message, process name and command line joined together.
    /// </summary>
    private static bool IsSolleTorOperationalServiceEvent(SystemEventInfo systemEvent)
    {
        if (!IsServiceInstallOrChangeEvent(systemEvent) && !IsServiceStartEvent(systemEvent))
        {
            return false;
        }

        var searchable = string.Join(
            ' ',
            systemEvent.ServiceName,
            systemEvent.Message,
            systemEvent.ProcessName,
            systemEvent.ProcessCommandLine);

        return IsSolleTorService(searchable);
    }

    private static bool IsTaskSchedulerEvent(SystemEventInfo systemEvent)
    {
        // Matches by the operational log name or by a provider name containing TaskScheduler.
        return string.Equals(systemEvent.LogName, "Microsoft-Windows-TaskScheduler/Operational", StringComparison.OrdinalIgnoreCase) ||
               systemEvent.ProviderName.Contains("TaskScheduler", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPowerShellEvent(SystemEventInfo systemEvent)
    {
        // Matches either PowerShell log name, or any provider name containing PowerShell.
        return string.Equals(systemEvent.LogName, "Microsoft-Windows-PowerShell/Operational", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemEvent.LogName, "Windows PowerShell", StringComparison.OrdinalIgnoreCase) ||
               systemEvent.ProviderName.Contains("PowerShell", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFamilySafetyService(string serviceName)
    {
        // Matches Wpc or Family anywhere in the name, ignoring case, but excludes any name that
        // IsSolleTorService accepts.
        return (serviceName.Contains("Wpc", StringComparison.OrdinalIgnoreCase) ||
                serviceName.Contains("Family", StringComparison.OrdinalIgnoreCase)) &&
               !IsSolleTorService(serviceName);
    }

    /// <summary>
    /// The companion name check is already covered by the "SolleTor" substring check, so the rule
    /// in effect is that any name containing "SolleTor" is this product's own service.
    /// </summary>
    private static bool IsSolleTorService(string serviceName)
    {
        return serviceName.Contains("SolleTor", StringComparison.OrdinalIgnoreCase) ||
               serviceName.Contains(CompanionServiceInternalName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires both a name or display-name match and the matching executable in the command line,
    /// so a service that carries the product's name but runs another program is still analyzed.
    /// </summary>
    private static bool IsManagedSolleTorKeeperSystemStart(SystemStartInfo systemStart)
    {
        var searchable = string.Join(' ', systemStart.Name, systemStart.DisplayName);
        var isProductKeeperService =
            searchable.Contains(ProductServiceInternalName, StringComparison.OrdinalIgnoreCase) ||
            searchable.Contains(ProductServiceDisplayName, StringComparison.OrdinalIgnoreCase);
        var isCompanionKeeperService =
            searchable.Contains(CompanionServiceInternalName, StringComparison.OrdinalIgnoreCase) ||
            searchable.Contains(CompanionServiceDisplayName, StringComparison.OrdinalIgnoreCase);

        // A null command line becomes empty, which contains neither executable name.
        var commandLine = systemStart.CommandLine ?? string.Empty;
        return (isProductKeeperService &&
                commandLine.Contains(ProductServiceExecutableName, StringComparison.OrdinalIgnoreCase)) ||
               (isCompanionKeeperService &&
                commandLine.Contains(CompanionServiceExecutableName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches the group by name or by the SID string the code pairs with it, ignoring case.
    /// </summary>
    private static bool ContainsAdministratorGroup(string? value)
    {
        return value.Contains("Administrators", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("S-1-5-32-544", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both values must be non-blank, so a blank expected name never matches.
    /// </summary>
    private static bool MatchesOptionalUserName(string? value, string? expectedUserName)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.IsNullOrWhiteSpace(expectedUserName) &&
               MatchesUserName(value, expectedUserName);
    }

    /// <summary>
    /// True when a non-blank name matches the expected child or a watched name, ignoring any domain
    /// prefix. It is also true when the name belongs to a captured local account whose SID is in
    /// the watched SID list. The SID route is what lets a child configured only by SID be
    /// recognized as an event actor.
    /// </summary>
    private static bool MatchesConfiguredChildName(MachineSnapshot snapshot, string? value, DiagnosticOptions options)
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

        var account = snapshot.Accounts.LocalUsers.FirstOrDefault(user => MatchesUserName(user.UserName, value));
        return account is not null &&
               !string.IsNullOrWhiteSpace(account.Sid) &&
               options.WatchedChildSids.Contains(account.Sid, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tests whether an event's changed account is a configured child. It tries each configured
    /// name first. It then compares each watched SID with the event's target and member SIDs and
    /// with its target and member name fields, which the code also compares against SIDs.
    /// </summary>
    private static bool IsConfiguredChildEventTarget(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent,
        DiagnosticOptions options
    )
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
    /// Matches the expected name against the event's target and member names. Failing that, it
    /// looks up that name's captured account and compares its SID with the four event fields. A
    /// blank expected name matches nothing, and an account without a SID ends the check.
    /// </summary>
    private static bool IsExpectedChildEventTarget(
        MachineSnapshot snapshot,
        SystemEventInfo systemEvent,
        string? expectedUserName
    )
    {
        if (MatchesOptionalUserName(systemEvent.TargetUserName, expectedUserName) ||
            MatchesOptionalUserName(systemEvent.MemberName, expectedUserName))
        {
            return true;
        }

        var expectedAccount = snapshot.Accounts.LocalUsers.FirstOrDefault(account =>
            !string.IsNullOrWhiteSpace(expectedUserName) &&
            MatchesUserName(account.UserName, expectedUserName));

        if (expectedAccount is null || string.IsNullOrWhiteSpace(expectedAccount.Sid))
        {
            return false;
        }

        return string.Equals(systemEvent.TargetSid, expectedAccount.Sid, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemEvent.MemberSid, expectedAccount.Sid, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemEvent.TargetUserName, expectedAccount.Sid, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(systemEvent.MemberName, expectedAccount.Sid, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the changed account's name. The first non-blank of target SID, member SID, target
    /// name and member name is compared with captured SIDs. On a hit the local user name is
    /// returned; otherwise the event's target or member name, or an empty string. Example: an event
    /// with no TargetSid but MemberSid S-A, which belongs to local user child, returns child.
    /// </summary>
    private static string ResolveChangedAccount(MachineSnapshot snapshot, SystemEventInfo systemEvent)
    {
        var sid = FirstNonEmpty(systemEvent.TargetSid, systemEvent.MemberSid, systemEvent.TargetUserName, systemEvent.MemberName);
        var account = snapshot.Accounts.LocalUsers.FirstOrDefault(user =>
            !string.IsNullOrWhiteSpace(user.Sid) &&
            string.Equals(user.Sid, sid, StringComparison.OrdinalIgnoreCase));

        return account?.UserName ?? FirstNonEmpty(systemEvent.TargetUserName, systemEvent.MemberName);
    }

    /// <summary>
    /// Looks up the captured account first by the resolved name and then by the SID-like event
    /// fields; returns null when neither finds one.
    /// </summary>
    private static LocalUserAccount? ResolveChangedLocalAccount(MachineSnapshot snapshot, SystemEventInfo systemEvent)
    {
        var changedAccountName = ResolveChangedAccount(snapshot, systemEvent);
        if (!string.IsNullOrWhiteSpace(changedAccountName))
        {
            var byName = snapshot.Accounts.LocalUsers.FirstOrDefault(user => MatchesUserName(user.UserName, changedAccountName));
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
    /// Finds the process event most likely behind a change: same actor, within 10 minutes either
    /// side, administrative tools first, then the closest in time. Returns null when the anchor has
    /// no time or actor, or when nothing matches.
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
    /// Returns the first value that is not null, empty or whitespace, or an empty string if there
    /// is none. Callers put a literal fallback last when they need visible text.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Example: a 300-character message with a limit of 240 returns its first 240 characters plus
    /// "...", 243 in all. Null returns an empty string.
    /// </summary>
    private static string TruncateForFinding(string? value, int maximumLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maximumLength)
        {
            return value ?? string.Empty;
        }

        return value[..maximumLength] + "...";
    }

    /// <summary>
    /// Formats the event's UTC time as 14 digits, from year through second, for use in ids. Events
    /// with no time use unknown-time instead.
    /// </summary>
    private static string GetEventTimeId(SystemEventInfo systemEvent)
    {
        return systemEvent.CreatedUtc?.UtcDateTime.ToString("yyyyMMddHHmmss") ?? "unknown-time";
    }

    /// <summary>
    /// Counts findings per severity and picks the headline from the most severe level present. The
    /// description is the summary of the first Critical finding, or else of the first Error.
    /// Analyze sorts before calling this, so that is the Critical or Error finding whose title
    /// comes first alphabetically. Warnings and lower leave the description empty.
    /// </summary>
    private static MachineSummary BuildSummary(IReadOnlyCollection<DiagnosticFinding> findings)
    {
        var critical = findings.Count(finding => finding.Severity == FindingSeverity.Critical);
        var error = findings.Count(finding => finding.Severity == FindingSeverity.Error);
        var warning = findings.Count(finding => finding.Severity == FindingSeverity.Warning);
        var information = findings.Count(finding => finding.Severity == FindingSeverity.Information);

        var headline = critical > 0 ? "SolleTor Keeper can be bypassed" :
            error > 0 ? "SolleTor Keeper components are broken" :
            warning > 0 ? "SolleTor Keeper needs attention" :
            "SolleTor Keeper baseline looks intact";

        var description = string.Empty;
        if (critical > 0)
        {
            description = findings.FirstOrDefault(f => f.Severity == FindingSeverity.Critical)?.Summary ?? string.Empty;
        }
        else if (error > 0)
        {
            description = findings.FirstOrDefault(f => f.Severity == FindingSeverity.Error)?.Summary ?? string.Empty;
        }

        return new MachineSummary
        {
            TotalFindings = findings.Count,
            CriticalFindings = critical,
            ErrorFindings = error,
            WarningFindings = warning,
            InformationalFindings = information,
            Headline = headline,
            HeadlineDescription = description
        };
    }

    /// <summary>
    /// Compares names ignoring case after trimming and dropping everything up to the last
    /// backslash, so DOMAIN\child and child match. Null counts as empty.
    /// </summary>
    private static bool MatchesUserName(string? left, string? right)
    {
        static string Normalize(string? value)
        {
            var normalized = (value ?? string.Empty).Trim();
            var slashIndex = normalized.LastIndexOf('\\');
            return slashIndex < 0 ? normalized : normalized[(slashIndex + 1)..];
        }

        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the name Administrator, or any SID ending in -500, ignoring case.
    /// </summary>
    private static bool IsBuiltInAdministratorAccount(LocalUserAccount account)
    {
        return string.Equals(account.UserName, "Administrator", StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(account.Sid) &&
                account.Sid.EndsWith("-500", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ranks used for sorting. Any severity other than these three, Information included, ranks 1.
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
    /// Accepts the three automatic spellings, ignoring case; null, blank and any other mode return
    /// false.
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
    /// Normalizes the value the same way as command lines, then requires both a \windows\system32\
    /// folder and the expected file name somewhere in it. Example: %SystemRoot%\System32\WpcMon.exe
    /// passes when SystemRoot expands to a folder named Windows.
    /// </summary>
    private static bool LooksLikeSystemFamilySafetyPath(string rawValue, string expectedFileName)
    {
        var value = Environment
            .ExpandEnvironmentVariables(rawValue)
            .Replace('/', '\\')
            .Trim()
            .ToLowerInvariant();

        var normalizedExpectedFileName = expectedFileName.ToLowerInvariant();

        return value.Contains(@"\windows\system32\", StringComparison.Ordinal) &&
               value.Contains(normalizedExpectedFileName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns a name into an id segment: strips leading and trailing backslashes, replaces inner
    /// backslashes and spaces with hyphens, and lower-cases. Example:
    /// \Microsoft\Windows\Shell\FamilySafetyMonitor becomes
    /// microsoft-windows-shell-familysafetymonitor.
    /// </summary>
    private static string GetStableId(string value)
    {
        return value
            .Trim('\\')
            .Replace('\\', '-')
            .Replace(' ', '-')
            .ToLowerInvariant();
    }
}
