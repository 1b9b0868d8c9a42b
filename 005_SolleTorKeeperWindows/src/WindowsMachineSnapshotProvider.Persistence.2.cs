/*
 * Gathers the machine's autostart surfaces for a snapshot: scheduled-task exec actions, Run and
 * RunOnce registry values, Startup folder files for the machine and for each local user, services
 * listed through WMI, and WMI event subscription objects. The three list-returning collectors each
 * build a fresh list and sort it case-insensitively, first by source or surface type and then by
 * name, so the output order does not depend on enumeration order. WMI and COM failures are caught,
 * so a surface that is missing or denied yields fewer entries rather than an exception. The WMI
 * helpers share one connected scope and append into one list.
 */
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    /// <summary>
    /// Builds one string from the exec actions of a task COM object; it is read late-bound through
    /// dynamic.
    /// </summary>
    private static string ReadTaskCommandLine(dynamic task)
    {
        try
        {
            var actions = task.Definition.Actions;
            var commands = new List<string>();
            // Task Scheduler action collections are 1-based, so the loop runs from 1 through Count
            // inclusive.
            for (var i = 1; i <= (int)actions.Count; i++)
            {
                dynamic action = actions[i];
                var actionType = action.Type?.ToString() ?? string.Empty;
                // Type 0 is the exec action in the Task Scheduler API, and only that type carries
                // Path and Arguments. For example, Path "cmd.exe" with Arguments "/c x" becomes
                // "cmd.exe /c x".
                if (actionType == "0")
                {
                    var exec = action.Path?.ToString() ?? string.Empty;
                    var args = action.Arguments?.ToString() ?? string.Empty;
                    commands.Add(string.IsNullOrWhiteSpace(args) ? exec : $"{exec} {args}");
                }
            }

            // Commands are separated by " | ". An action whose path and arguments are both blank
            // is dropped here rather than leaving an empty slot.
            return string.Join(" | ", commands.Where(command => !string.IsNullOrWhiteSpace(command)));
        }
        catch (COMException)
        {
            // A COM failure at any point discards the commands already collected, and the method
            // returns an empty string.
            return string.Empty;
        }
    }

    private static List<StartupEntryInfo> GetStartupEntries(IReadOnlyCollection<LocalUserAccount> localUsers)
    {
        var entries = new List<StartupEntryInfo>();

        // Machine-wide Run keys are read before the per-user ones. The order of appends does not
        // affect the result, because the list is sorted at the end.
        AppendRunKeyEntries(entries, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        AppendRunKeyEntries(entries, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");

        var commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
        if (Directory.Exists(commonStartup))
        {
            // Only the top level of the folder is listed. CommandLine is the file's own path, so a
            // shortcut is not resolved to its target.
            foreach (var file in Directory.GetFiles(commonStartup))
            {
                entries.Add(new StartupEntryInfo
                {
                    Name = Path.GetFileName(file),
                    Source = "CommonStartupFolder",
                    CommandLine = file
                });
            }
        }

        foreach (var user in localUsers)
        {
            // Without a SID, there is no way to build the HKEY_USERS path or the ProfileList
            // lookup, so the user is skipped entirely.
            if (string.IsNullOrWhiteSpace(user.Sid))
            {
                continue;
            }

            AppendRunKeyEntries(entries, RegistryHive.Users, $@"{user.Sid}\SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            AppendRunKeyEntries(entries, RegistryHive.Users, $@"{user.Sid}\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");

            // ProfileImagePath can hold environment variables such as %SystemDrive%, which is why
            // it is expanded before the path is combined.
            var profilePath = ReadRegistryString($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{user.Sid}", "ProfileImagePath");
            if (string.IsNullOrWhiteSpace(profilePath))
            {
                // If the profile path is missing, only the Startup folder is skipped; the user's
                // Run keys above have already been added.
                continue;
            }

            var startupFolder = Path.Combine(
                Environment.ExpandEnvironmentVariables(profilePath),
                @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup");
            if (!Directory.Exists(startupFolder))
            {
                continue;
            }

            foreach (var file in Directory.GetFiles(startupFolder))
            {
                entries.Add(new StartupEntryInfo
                {
                    Name = Path.GetFileName(file),
                    Source = $"StartupFolder_{user.UserName}",
                    CommandLine = file
                });
            }
        }

        return entries
            .OrderBy(entry => entry.Source, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<SystemStartInfo> GetSystemStarts()
    {
        var starts = new List<SystemStartInfo>();

        try
        {
            // Each service property that is null becomes an empty string, so consumers never see
            // null fields.
            using var searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, StartName, PathName, StartMode, State FROM Win32_Service");
            foreach (ManagementObject service in searcher.Get())
            {
                starts.Add(new SystemStartInfo
                {
                    Name = service["Name"]?.ToString() ?? string.Empty,
                    DisplayName = service["DisplayName"]?.ToString() ?? string.Empty,
                    Source = "Service",
                    RunAsUser = service["StartName"]?.ToString() ?? string.Empty,
                    StartMode = service["StartMode"]?.ToString() ?? string.Empty,
                    State = service["State"]?.ToString() ?? string.Empty,
                    CommandLine = service["PathName"]?.ToString() ?? string.Empty
                });
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException)
        {
            // Optional WMI coverage can still be missing on restricted endpoints.
        }

        // Source is always "Service" here, so the ordering comes down to the service name.
        return starts
            .OrderBy(start => start.Source, StringComparer.OrdinalIgnoreCase)
            .ThenBy(start => start.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static List<WmiPersistenceInfo> GetWmiPersistence()
    {
        var entries = new List<WmiPersistenceInfo>();

        try
        {
            // The path targets the local machine's root\subscription namespace. Connect is called
            // up front, inside the try, so an access failure is caught before any query runs.
            var scope = new ManagementScope(@"\\.\root\subscription");
            scope.Connect();

            AppendWmiEventFilters(scope, entries);
            AppendWmiCommandConsumers(scope, entries);
            AppendWmiScriptConsumers(scope, entries);
            // A failure in a later helper leaves the entries from earlier helpers in the list, and
            // they are still sorted and returned.
            AppendWmiBindings(scope, entries);
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException)
        {
            // WMI event-consumer persistence is optional surface coverage. Missing access should not block the keeper.
        }

        return entries
            .OrderBy(entry => entry.SurfaceType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void AppendWmiEventFilters(ManagementScope scope, List<WmiPersistenceInfo> entries)
    {
        // EventNamespace is stored as Details, and the filter's query text is kept verbatim.
        foreach (ManagementObject filter in QueryWmi(scope, "SELECT Name, EventNamespace, Query FROM __EventFilter"))
        {
            entries.Add(new WmiPersistenceInfo
            {
                SurfaceType = "WMI event filter",
                Name = filter["Name"]?.ToString() ?? string.Empty,
                Query = filter["Query"]?.ToString() ?? string.Empty,
                Details = filter["EventNamespace"]?.ToString() ?? string.Empty
            });
        }
    }

    private static void AppendWmiCommandConsumers(ManagementScope scope, List<WmiPersistenceInfo> entries)
    {
        foreach (ManagementObject consumer in QueryWmi(scope, "SELECT Name, CommandLineTemplate, ExecutablePath, WorkingDirectory FROM CommandLineEventConsumer"))
        {
            var commandLineTemplate = consumer["CommandLineTemplate"]?.ToString() ?? string.Empty;
            var executablePath = consumer["ExecutablePath"]?.ToString() ?? string.Empty;
            entries.Add(new WmiPersistenceInfo
            {
                SurfaceType = "WMI command consumer",
                Name = consumer["Name"]?.ToString() ?? string.Empty,
                CommandLine = string.IsNullOrWhiteSpace(executablePath) ? commandLineTemplate : $"{executablePath} {commandLineTemplate}".Trim(),
                Details = consumer["WorkingDirectory"]?.ToString() ?? string.Empty
            });
        }
    }

    private static void AppendWmiScriptConsumers(ManagementScope scope, List<WmiPersistenceInfo> entries)
    {
        foreach (ManagementObject consumer in QueryWmi(scope, "SELECT Name, ScriptingEngine, ScriptFileName, ScriptText FROM ActiveScriptEventConsumer"))
        {
            entries.Add(new WmiPersistenceInfo
            {
                SurfaceType = "WMI script consumer",
                Name = consumer["Name"]?.ToString() ?? string.Empty,
                CommandLine = consumer["ScriptFileName"]?.ToString() ?? string.Empty,
                Details = FirstNonEmpty(
                    consumer["ScriptingEngine"]?.ToString() ?? string.Empty,
                    TruncateForSnapshot(consumer["ScriptText"]?.ToString() ?? string.Empty, 800))
            });
        }
    }

}
