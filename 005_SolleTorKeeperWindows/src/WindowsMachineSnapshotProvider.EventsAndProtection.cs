/*
 * Gathers several parts of a Windows machine snapshot: WMI event bindings, the state of the
 * parental-controls monitoring service and its registry baseline, recent security-relevant event
 * log entries, privilege-escalation surfaces, Windows Recovery Environment status and BitLocker
 * status of the system volume. Event collection reads a fixed sequence of logs into one shared
 * event list and one shared error list. It then uses selected Security events as anchors to pull
 * process-creation events recorded close to them, and finally removes duplicates and sorts newest
 * first. Failures reading logs, running reagentc.exe or querying BitLocker become error entries or
 * unavailable snapshots instead of exceptions, while cancellation still throws.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml.Linq;
using System.Xml;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.DeviceIdentity;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    /// <summary>
    /// Adds one entry per __FilterToConsumerBinding instance, storing the string form of its
    /// Consumer and Filter references. A missing property becomes an empty string rather than null.
    /// </summary>
    private static void AppendWmiBindings(ManagementScope scope, List<WmiPersistenceInfo> entries)
    {
        foreach (var binding in QueryWmi(scope, "SELECT Filter, Consumer FROM __FilterToConsumerBinding"))
        {
            entries.Add(new()
            {
                SurfaceType = "WMI filter binding",
                Name = binding["Consumer"]?.ToString() ?? string.Empty,
                Query = binding["Filter"]?.ToString() ?? string.Empty
            });
        }
    }
    /// <summary>
    /// This is an iterator, so the searcher stays open until enumeration ends or the enumerator is
    /// disposed. The yielded ManagementObjects are not disposed here and belong to the caller.
    /// </summary>
    private static IEnumerable<ManagementObject> QueryWmi(ManagementScope scope, string queryText)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(queryText));
        foreach (var item in searcher.Get().Cast<ManagementObject>())
        {
            yield return item;
        }
    }

    /// <summary>
    /// Order matters here: service state, DLL path, system files and key existence are read first,
    /// a baseline may then be captured, and only afterwards is baseline info read. That way the
    /// snapshot reflects a capture made during this same call.
    /// </summary>
    private static FamilySafetySnapshot GetFamilySafetySnapshot(IReadOnlyCollection<ScheduledTaskInfo> scheduledTasks)
    {
        var parentalControlsService = GetServiceSnapshot("WpcMonSvc");
        var parentalControlsServiceDllPath = ReadRegistryString(
            @"SYSTEM\CurrentControlSet\Services\WpcMonSvc\Parameters",
            "ServiceDll");
        var systemFiles = GetFamilySafetySystemFiles();
        var parentalControlsServiceRegistryKeyExists = RegistryKeyExists(
            @"SYSTEM\CurrentControlSet\Services\WpcMonSvc");

        if (ShouldCaptureFamilySafetyServiceRegistryBaseline(
            parentalControlsService,
            parentalControlsServiceDllPath,
            parentalControlsServiceRegistryKeyExists,
            systemFiles))
        {
            // The capture result is discarded; GetBaselineInfo below reports whatever baseline
            // exists either way.
            FamilySafetyServiceRegistryBackup.TryCaptureCurrentBaseline(out _);
        }

        var parentalControlsServiceRegistryBaseline = FamilySafetyServiceRegistryBackup.GetBaselineInfo();

        return new FamilySafetySnapshot
        {
            ParentalControlsService = parentalControlsService,
            CompanionService = GetServiceSnapshot("SolleTor.Keeper.RS"),
            ParentalControlsServiceDllPath = parentalControlsServiceDllPath,
            ParentalControlsServiceRegistryKeyExists = parentalControlsServiceRegistryKeyExists,
            ParentalControlsServiceRegistryKeyPath = @"HKLM\SYSTEM\CurrentControlSet\Services\WpcMonSvc",
            ParentalControlsServiceRegistryBaselineExists = parentalControlsServiceRegistryBaseline.Exists,
            ParentalControlsServiceRegistryBaselineCapturedAtUtc = parentalControlsServiceRegistryBaseline.CapturedAtUtc,
            ParentalControlsServiceRegistryBaselineWindowsBuild = parentalControlsServiceRegistryBaseline.WindowsBuild,
            ParentalControlsServiceRegistryBaselineMatchesWindowsBuild = parentalControlsServiceRegistryBaseline.MatchesCurrentWindowsBuild,
            ScheduledTasks = scheduledTasks
                .Where(IsFamilySafetyTask)
                .OrderBy(task => task.Path, StringComparer.OrdinalIgnoreCase)
                .ThenBy(task => task.Name, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            SystemFiles = systemFiles,
            ParentalControlsRegistryKeyExists = RegistryKeyExists(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Parental Controls\Config"),
            ParentalControlsRegistryKeyPath = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Parental Controls\Config"
        };
    }

    /// <summary>
    /// A baseline is captured only when all five checks pass: the key exists, the service is
    /// installed and not Disabled, the DLL path matches, and every listed system file exists. An
    /// empty file list passes the last check because All returns true on an empty sequence.
    /// </summary>
    private static bool ShouldCaptureFamilySafetyServiceRegistryBaseline(
        ServiceSnapshot service,
        string serviceDllPath,
        bool serviceRegistryKeyExists,
        IReadOnlyCollection<FamilySafetySystemFile> systemFiles)
    {
        return serviceRegistryKeyExists &&
               service.IsInstalled &&
               !string.Equals(service.StartMode, "Disabled", StringComparison.OrdinalIgnoreCase) &&
               LooksLikeExpectedFamilySafetyServiceDllPath(serviceDllPath) &&
               systemFiles.All(file => file.Exists);
    }

    /// <summary>
    /// Returns false for a null or blank value. Otherwise surrounding whitespace and quotes are
    /// stripped before expanding environment variables. For example,
    /// "%SystemRoot%\System32\WpcDesktopMonSvc.dll" expands to a path under System32 and passes,
    /// while the same file name in another folder fails the \System32\ substring check.
    /// </summary>
    private static bool LooksLikeExpectedFamilySafetyServiceDllPath(string serviceDllPath)
    {
        if (string.IsNullOrWhiteSpace(serviceDllPath))
        {
            return false;
        }

        var expandedPath = Environment.ExpandEnvironmentVariables(serviceDllPath.Trim().Trim('"'));
        return string.Equals(Path.GetFileName(expandedPath), "WpcDesktopMonSvc.dll", StringComparison.OrdinalIgnoreCase) &&
               expandedPath.Contains(@"\System32\", StringComparison.OrdinalIgnoreCase);
    }

    private static SystemLogSnapshot GetSystemLogSnapshot(
        IProgress<MachineSnapshotProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The lookback is turned into milliseconds for the timediff XPath filter. A 7-day lookback
        // gives about 604,800,000 ms.
        var since = DateTimeOffset.UtcNow.AddDays(-SystemLogLookbackDays);
        var lookbackMilliseconds = (long)(DateTimeOffset.UtcNow - since).TotalMilliseconds;
        var events = new List<SystemEventInfo>();
        var readErrors = new List<SystemLogReadError>();

        // Progress moves through fixed percentages per stage: 5, 55, 66 and 74, then 82 to 95
        // while linking process evidence.
        ReportProgress(progress, 5, "Reviewing Security event log...");
        // Each log read has its own cap (2000 here, 1000 or 500 below). Because ReadEvents reads
        // newest first, hitting a cap drops the oldest matching events.
        ReadEvents(
            "Security",
            BuildEventQuery(lookbackMilliseconds, [1102, 4672, 4697, 4719, 4720, 4722, 4728, 4729, 4732, 4733, 4735, 4737, 4738, 4740, 4756, 4757]),
            2000,
            events,
            readErrors);

        // Cancellation is only checked between log reads, so a read already in progress runs to
        // completion.
        cancellationToken.ThrowIfCancellationRequested();
        ReportProgress(progress, 55, "Reviewing System event log...");
        ReadEvents(
            "System",
            BuildEventQuery(lookbackMilliseconds, [104, 7036, 7040, 7045]),
            1000,
            events,
            readErrors);

        cancellationToken.ThrowIfCancellationRequested();
        ReportProgress(progress, 66, "Reviewing Task Scheduler events...");
        ReadEvents(
            "Microsoft-Windows-TaskScheduler/Operational",
            BuildEventQuery(lookbackMilliseconds, [100, 101, 102, 106, 107, 129, 140, 141, 200, 201]),
            1000,
            events,
            readErrors);

        cancellationToken.ThrowIfCancellationRequested();
        ReportProgress(progress, 74, "Reviewing PowerShell activity...");
        ReadEvents(
            "Microsoft-Windows-PowerShell/Operational",
            BuildEventQuery(lookbackMilliseconds, [400, 403, 4103, 4104, 600]),
            1000,
            events,
            readErrors);
        // The classic Windows PowerShell log is a separate log from the Operational one, so it
        // needs its own query; it uses a smaller cap.
        ReadEvents(
            "Windows PowerShell",
            BuildEventQuery(lookbackMilliseconds, [400, 403, 600]),
            500,
            events,
            readErrors);

        cancellationToken.ThrowIfCancellationRequested();
        ReportProgress(progress, 82, "Linking nearby process evidence...");
        // This must run after the reads above, because its anchors are chosen from the events
        // already collected. The process events it finds are appended to the same list.
        ReadNearbyProcessEvents(events, readErrors, progress, cancellationToken);

        return new SystemLogSnapshot
        {
            SinceUtc = since,
            Events = events
                .DistinctBy(GetSystemEventKey)
                .OrderByDescending(systemEvent => systemEvent.CreatedUtc)
                .ToList(),
            ReadErrors = readErrors
        };
    }

    private static string BuildEventQuery(long lookbackMilliseconds, params int[] eventIds)
    {
        var eventClause = string.Join(" or ", eventIds.Select(eventId => $"EventID={eventId}"));
        return $"*[System[TimeCreated[timediff(@SystemTime) <= {lookbackMilliseconds}] and ({eventClause})]]";
    }

    /// <summary>
    /// Unlike BuildEventQuery, this uses absolute timestamps, and both ends of the range are
    /// inclusive.
    /// </summary>
    private static string BuildEventRangeQuery(DateTimeOffset fromUtc, DateTimeOffset throughUtc, params int[] eventIds)
    {
        var eventClause = string.Join(" or ", eventIds.Select(eventId => $"EventID={eventId}"));
        return "*[System["
            + $"TimeCreated[@SystemTime >= '{FormatEventLogTime(fromUtc)}' and @SystemTime <= '{FormatEventLogTime(throughUtc)}'] "
            + "and ("
            + eventClause
            + ")]]";
    }

    /// <summary>
    /// Produces UTC ISO 8601 text with milliseconds and a Z suffix. The invariant culture keeps
    /// digits and separators the same on every locale.
    /// </summary>
    private static string FormatEventLogTime(DateTimeOffset value)
    {
        return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Takes up to 80 of the newest anchor events and queries Security event 4688 within plus or
    /// minus NearbyProcessEventWindowMinutes of each, capped at 200 events per anchor. In the worst
    /// case that adds 80 × 200 = 16,000 events.
    /// </summary>
    private static void ReadNearbyProcessEvents(
        List<SystemEventInfo> events,
        List<SystemLogReadError> readErrors,
        IProgress<MachineSnapshotProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The anchors are materialized with ToList before the loop because the loop appends to
        // events. Lazily enumerating the same list while adding to it would throw
        // InvalidOperationException.
        var anchors = events
            .Where(IsProcessEvidenceAnchorEvent)
            .Where(systemEvent => systemEvent.CreatedUtc is not null)
            .OrderByDescending(systemEvent => systemEvent.CreatedUtc)
            .Take(80)
            .ToList();

        for (var index = 0; index < anchors.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var anchor = anchors[index];
            // The null-forgiving operator holds because anchors with a null CreatedUtc were
            // filtered out above.
            var createdUtc = anchor.CreatedUtc!.Value;
            ReadEvents(
                "Security",
                BuildEventRangeQuery(
                    createdUtc.AddMinutes(-NearbyProcessEventWindowMinutes),
                    createdUtc.AddMinutes(NearbyProcessEventWindowMinutes),
                    [4688]),
                200,
                events,
                readErrors);

            cancellationToken.ThrowIfCancellationRequested();
            // Spreads progress over 82 to 95 by anchor count. With 4 anchors, index 1 gives 82 +
            // Math.Round(6.5) = 88, because Math.Round rounds halves to even. The last anchor
            // always gives 95. With no anchors the loop never runs, so there is no division by
            // zero.
            var snapshotProgress = 82 + (int)Math.Round(13d * (index + 1) / anchors.Count);
            ReportProgress(
                progress,
                Math.Clamp(snapshotProgress, 82, 95),
                $"Linking nearby process evidence ({index + 1}/{anchors.Count})...");
        }
    }

    /// <summary>
    /// These are the Security ids queried in GetSystemLogSnapshot except 1102; only events from the
    /// Security log qualify as anchors.
    /// </summary>
    private static bool IsProcessEvidenceAnchorEvent(SystemEventInfo systemEvent)
    {
        return string.Equals(systemEvent.LogName, "Security", StringComparison.OrdinalIgnoreCase) &&
               systemEvent.EventId is 4672
                   or 4697
                   or 4719
                   or 4720
                   or 4722
                   or 4728
                   or 4729
                   or 4732
                   or 4733
                   or 4735
                   or 4737
                   or 4738
                   or 4740
                   or 4756
                   or 4757;
    }

    /// <summary>
    /// Two events count as duplicates only when log, id, exact tick timestamp and all identity and
    /// process fields agree. A null timestamp contributes an empty segment, and string.Join writes
    /// other null fields as empty.
    /// </summary>
    private static string GetSystemEventKey(SystemEventInfo systemEvent)
    {
        return string.Join(
            "|",
            systemEvent.LogName,
            systemEvent.EventId,
            systemEvent.CreatedUtc?.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            systemEvent.ActorUserName,
            systemEvent.TargetUserName,
            systemEvent.TargetSid,
            systemEvent.TargetGroupName,
            systemEvent.MemberSid,
            systemEvent.ProcessName,
            systemEvent.ProcessCommandLine);
    }

    /// <summary>
    /// Reads newest first and stops at maximumCount or at the end of the results. A missing log,
    /// denied access or security failure is recorded in readErrors so the remaining logs are still
    /// read, and events added before the failure stay in the list. Other exception types propagate.
    /// </summary>
    private static void ReadEvents(string logName, string queryText, int maximumCount, List<SystemEventInfo> events, List<SystemLogReadError> readErrors)
    {
        try
        {
            var query = new EventLogQuery(logName, PathType.LogName, queryText)
            {
                ReverseDirection = true
            };

            using var reader = new EventLogReader(query);
            for (var count = 0; count < maximumCount; count++)
            {
                // Each record is disposed at the end of its iteration, after it has been
                // converted.
                using var record = reader.ReadEvent();
                if (record is null)
                {
                    break;
                }

                events.Add(CreateSystemEventInfo(logName, record));
            }
        }
        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            readErrors.Add(new()
            {
                LogName = logName,
                Message = exception.Message
            });
        }
    }

    /// <summary>
    /// Field lookups try alternative names in order because providers name the same data
    /// differently. For the group membership ids, the Target fields name the group and the Member
    /// fields name the account. So TargetUserName takes the member, with MemberSid as a fallback
    /// when MemberName is blank, and TargetGroupName takes the target name.
    /// </summary>
    private static SystemEventInfo CreateSystemEventInfo(string logName, EventRecord record)
    {
        var fields = ReadEventFields(record);
        var eventId = record.Id;
        var targetUserName = FirstEventField(fields, "TargetUserName", "TargetAccountName");
        var targetSid = FirstEventField(fields, "TargetSid", "TargetUserSid");
        var memberName = FirstEventField(fields, "MemberName", "MemberSid");
        var memberSid = FirstEventField(fields, "MemberSid");

        return new()
        {
            LogName = logName,
            ProviderName = record.ProviderName ?? string.Empty,
            EventId = eventId,
            CreatedUtc = record.TimeCreated is { } createdUtc
                ? new DateTimeOffset(DateTime.SpecifyKind(createdUtc.ToUniversalTime(), DateTimeKind.Utc))
                : null,
            Level = record.LevelDisplayName ?? record.Level?.ToString() ?? string.Empty,
            ActorUserName = FirstEventField(fields, "SubjectUserName", "AccountName", "UserName"),
            TargetUserName = IsGroupMembershipEvent(eventId)
                ? memberName
                : targetUserName,
            TargetSid = targetSid,
            TargetGroupName = IsGroupMembershipEvent(eventId)
                ? targetUserName
                : FirstEventField(fields, "TargetGroupName", "GroupName"),
            MemberName = memberName,
            MemberSid = memberSid,
            ProcessName = FirstEventField(fields, "NewProcessName", "ProcessName", "CallerProcessName", "Application", "HostApplication"),
            ProcessCommandLine = FirstEventField(fields, "CommandLine", "ProcessCommandLine", "ScriptBlockText", "Payload", "ContextInfo", "TaskContent", "HostApplication"),
            ServiceName = FirstEventField(fields, "ServiceName", "param1", "TaskName", "Name"),
            ElevationType = FirstEventField(fields, "TokenElevationType", "ElevatedToken"),
            Message = TruncateForSnapshot(TryFormatDescription(record), 1800)
        };
    }

    /// <summary>
    /// Parses the record XML and keeps every element whose local name is Data and that has a
    /// non-blank Name attribute, regardless of namespace. Values are trimmed, a later duplicate
    /// name overwrites an earlier one, and unnamed Data elements are skipped. Listed failures yield
    /// an empty dictionary, so every lookup falls back to an empty string.
    /// </summary>
    private static Dictionary<string, string> ReadEventFields(EventRecord record)
    {
        try
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var document = XDocument.Parse(record.ToXml());
            foreach (var element in document.Descendants().Where(element => element.Name.LocalName == "Data"))
            {
                var name = element.Attribute("Name")?.Value;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    fields[name] = element.Value.Trim();
                }
            }

            return fields;
        }
        catch (Exception exception) when (exception is EventLogException or InvalidOperationException or XmlException)
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Both a null description and an EventLogException become an empty string, so Message is never
    /// null.
    /// </summary>
    private static string TryFormatDescription(EventRecord record)
    {
        try
        {
            return record.FormatDescription() ?? string.Empty;
        }
        catch (EventLogException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the value of the first name whose value is non-blank, or an empty string if none is.
    /// For example, an empty SubjectUserName with AccountName "x" yields "x".
    /// </summary>
    private static string FirstEventField(IReadOnlyDictionary<string, string> fields, params string[] names)
    {
        foreach (var name in names)
        {
            if (fields.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    private static bool IsGroupMembershipEvent(int eventId)
    {
        return eventId is 4728 or 4729 or 4732 or 4733 or 4756 or 4757;
    }

    /// <summary>
    /// Null, empty and short values pass through unchanged. A 2000-character message with a limit
    /// of 1800 becomes 1803 characters, including the trailing "...".
    /// </summary>
    private static string TruncateForSnapshot(string value, int maximumLength)
    {
        return string.IsNullOrEmpty(value) || value.Length <= maximumLength
            ? value
            : value[..maximumLength] + "...";
    }

    /// <summary>
    /// Builds the standard-user SID set once and passes it to the three appenders, which all write
    /// into one shared list. The list is then sorted by surface type and name, ignoring case.
    /// </summary>
    private static PrivilegeEscalationSnapshot GetPrivilegeEscalationSnapshot(
        IReadOnlyCollection<LocalUserAccount> localUsers,
        IReadOnlyCollection<ScheduledTaskInfo> scheduledTasks,
        IReadOnlyCollection<StartupEntryInfo> startupEntries)
    {
        var standardUserSids = CreateStandardUserSidSet(localUsers);
        var surfaces = new List<PrivilegeEscalationSurface>();

        AppendServiceEscalationSurfaces(surfaces, standardUserSids);
        AppendScheduledTaskEscalationSurfaces(surfaces, scheduledTasks, standardUserSids);
        AppendStartupEscalationSurfaces(surfaces, startupEntries, standardUserSids);

        return new()
        {
            Surfaces = surfaces
                .OrderBy(surface => surface.SurfaceType, StringComparer.OrdinalIgnoreCase)
                .ThenBy(surface => surface.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    /// <summary>
    /// Runs reagentc.exe /info without a window. A non-zero exit is reported as needing elevation
    /// or as Unknown, depending on the output text, and only a zero exit is handed to
    /// ReagentInfoParser.ParseInfo.
    /// </summary>
    private static RecoveryEnvironmentSnapshot GetRecoveryEnvironmentSnapshot()
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "reagentc.exe",
                    Arguments = "/info",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            var standardOutput = process.StandardOutput.ReadToEnd();
            var standardError = process.StandardError.ReadToEnd();
            process.WaitForExit();

            // Standard output and standard error are trimmed and the non-blank ones are joined, so
            // a message on either stream reaches the parser and the error text.
            var output = string.Join(Environment.NewLine, new[] { standardOutput.Trim(), standardError.Trim() }
                .Where(value => !string.IsNullOrWhiteSpace(value)));

            if (process.ExitCode != 0)
            {
                if (ReagentInfoParser.IsElevationRequiredMessage(output))
                {
                    return new RecoveryEnvironmentSnapshot
                    {
                        IsStatusAvailable = false,
                        RequiresElevation = true,
                        StatusText = "Administrator rights required",
                        RawInfo = output,
                        Error = "Administrator rights are required to read Windows Recovery Environment status with reagentc.exe /info."
                    };
                }

                return new RecoveryEnvironmentSnapshot
                {
                    IsStatusAvailable = false,
                    StatusText = "Unknown",
                    RawInfo = output,
                    Error = string.IsNullOrWhiteSpace(output) ? $"reagentc.exe /info exited with code {process.ExitCode}." : output
                };
            }

            return ReagentInfoParser.ParseInfo(output);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            var elevationRequired = ReagentInfoParser.IsElevationRequiredMessage(exception.Message);
            return new RecoveryEnvironmentSnapshot
            {
                IsStatusAvailable = false,
                RequiresElevation = elevationRequired,
                StatusText = elevationRequired ? "Administrator rights required" : "Unknown",
                Error = elevationRequired
                    ? "Administrator rights are required to read Windows Recovery Environment status with reagentc.exe /info."
                    : exception.Message
            };
        }
    }

    /// <summary>
    /// Connects to the BitLocker WMI namespace and returns the status of the encryptable volume
    /// whose DriveLetter equals the system volume, ignoring case. If no volume matches, the result
    /// is unavailable with Unknown statuses.
    /// </summary>
    private static BitLockerProtectionSnapshot GetBitLockerProtectionSnapshot()
    {
        var volume = GetSystemVolume();
        try
        {
            var scope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
            scope.Connect();

            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DriveLetter FROM Win32_EncryptableVolume"));
            foreach (var item in searcher.Get().Cast<ManagementObject>())
            {
                // Each enumerated object is disposed, including non-matching ones. The matching
                // object stays alive until CreateBitLockerProtectionSnapshot returns.
                using var encryptableVolume = item;
                if (!string.Equals(Convert.ToString(encryptableVolume["DriveLetter"], CultureInfo.InvariantCulture) ?? string.Empty, volume, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return CreateBitLockerProtectionSnapshot(encryptableVolume, volume);
            }

            return new BitLockerProtectionSnapshot
            {
                IsStatusAvailable = false,
                Volume = volume,
                ProtectionStatus = "Unknown",
                ConversionStatus = "Unknown",
                Error = $"BitLocker did not report a status for the system volume {volume}."
            };
        }
        catch (UnauthorizedAccessException exception)
        {
            return CreateUnavailableBitLockerSnapshot(volume, true, exception.Message);
        }
        catch (ManagementException exception) when (exception.ErrorCode == ManagementStatus.AccessDenied)
        {
            return CreateUnavailableBitLockerSnapshot(volume, true, "Administrator rights are required to read BitLocker status.");
        }
        catch (Exception exception) when (exception is ManagementException or COMException or InvalidOperationException or IOException)
        {
            return CreateUnavailableBitLockerSnapshot(volume, false, exception.Message);
        }
    }
}
