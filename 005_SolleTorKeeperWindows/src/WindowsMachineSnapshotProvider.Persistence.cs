#pragma warning disable CA1416

using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Windows
{
    public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
    {
        /// <summary>
        /// Reads a Task Scheduler task through late-bound COM. The Actions collection is 1-based,
        /// which is why the loop runs from 1 to Count inclusive. Only actions of type 0 (execute a
        /// program) are kept. For example, two exec actions, "a.exe" with arguments "-x" and
        /// "b.exe" with none, give "a.exe -x | b.exe".
        /// </summary>
        private static string ReadTaskCommandLine(dynamic task)
        {
            try
            {
                dynamic actions = task.Definition.Actions;
                var commands = new List<string>();
                for (int index = 1; index <= (int)actions.Count; index++)
                {
                    dynamic action = actions[index];
                    var type = action.Type?.ToString() ?? string.Empty;
                    if (type != "0")
                    {
                        continue;
                    }

                    string path = action.Path?.ToString() ?? string.Empty;
                    string arguments = action.Arguments?.ToString() ?? string.Empty;
                    commands.Add(string.IsNullOrWhiteSpace(arguments) ? path : string.Format("{0} {1}", path, arguments));
                }

                // Drops actions whose path and arguments were both blank, so no empty segments
                // appear between the separators.
                return string.Join(" | ", commands.Where(command => !string.IsNullOrWhiteSpace(command)));
            }
            catch (COMException)
            {
                // Any COM failure returns an empty string for the whole task, even if some actions
                // were read before it.
                return string.Empty;
            }
        }
        /// <summary>
        /// Scans the machine-wide Run and RunOnce keys and the common startup folder first. It then
        /// scans, for each local user, that user's Run and RunOnce keys under HKEY_USERS and the
        /// Startup folder inside their profile.
        /// </summary>
        private static List<StartupEntryInfo> GetStartupEntries(IReadOnlyCollection<LocalUserAccount> localUsers)
        {
            var entries = new List<StartupEntryInfo>();
            AppendRunKeyEntries(entries, RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
            AppendRunKeyEntries(entries, RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce");

            var commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            // Directory.GetFiles lists only top-level files, so subfolders in the startup folder
            // are not searched.
            if (Directory.Exists(commonStartup))
            {
                foreach (var path in Directory.GetFiles(commonStartup))
                {
                    entries.Add(new StartupEntryInfo
                    {
                        Name = Path.GetFileName(path),
                        Source = "CommonStartupFolder",
                        CommandLine = path
                    });
                }
            }

            foreach (var user in localUsers)
            {
                // Without a SID there is neither a hive path nor a ProfileList key to look up, so
                // the user is skipped entirely.
                if (string.IsNullOrWhiteSpace(user.Sid))
                {
                    continue;
                }

                AppendRunKeyEntries(entries, RegistryHive.Users, user.Sid + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
                AppendRunKeyEntries(entries, RegistryHive.Users, user.Sid + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce");

                // The profile directory comes from the ProfileList entry keyed by the user's SID;
                // users without one get registry entries but no folder scan.
                var profilePath = ReadRegistryString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\" + user.Sid, "ProfileImagePath");
                if (string.IsNullOrWhiteSpace(profilePath))
                {
                    continue;
                }

                // Expands variables the stored profile path may hold, such as %SystemDrive%,
                // before appending the per-user Startup path.
                var startupFolder = Path.Combine(Environment.ExpandEnvironmentVariables(profilePath), "AppData\\Roaming\\Microsoft\\Windows\\Start Menu\\Programs\\Startup");
                if (!Directory.Exists(startupFolder))
                {
                    continue;
                }

                // The source carries the user name, so one user's folder items sort together; for
                // example "StartupFolder_bob" sorts after "CommonStartupFolder".
                foreach (var path in Directory.GetFiles(startupFolder))
                {
                    entries.Add(new StartupEntryInfo
                    {
                        Name = Path.GetFileName(path),
                        Source = "StartupFolder_" + user.UserName,
                        CommandLine = path
                    });
                }
            }

            return entries
                .OrderBy(entry => entry.Source, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lists every service reported by WMI's Win32_Service class with its account, start mode,
        /// state and binary path. A management or access error ends the loop, and the services
        /// already added are still returned.
        /// </summary>
        private static List<SystemStartInfo> GetSystemStarts()
        {
            var entries = new List<SystemStartInfo>();

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, StartName, PathName, StartMode, State FROM Win32_Service");
                foreach (ManagementObject service in searcher.Get())
                {
                    entries.Add(new SystemStartInfo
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
            catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException)
            {
            }
            // Source is always "Service" here, so the effective order is by service name alone.
            return entries
                .OrderBy(start => start.Source, StringComparer.OrdinalIgnoreCase)
                .ThenBy(start => start.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Opens the local root\subscription namespace, where permanent WMI event subscriptions
        /// live, and appends filters, command consumers, script consumers and bindings in that
        /// order. If one step throws, the later steps are skipped, but the entries already added
        /// are kept.
        /// </summary>
        private static List<WmiPersistenceInfo> GetWmiPersistence()
        {
            var entries = new List<WmiPersistenceInfo>();
            try
            {
                var scope = new ManagementScope(@"\\.\root\subscription");
                // Connecting explicitly makes a connection failure surface here, inside the try,
                // before any query runs.
                scope.Connect();
                AppendWmiEventFilters(scope, entries);
                AppendWmiCommandConsumers(scope, entries);
                AppendWmiScriptConsumers(scope, entries);
                AppendWmiBindings(scope, entries);
            }
            catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException)
            {
            }
            return entries
                .OrderBy(entry => entry.SurfaceType, StringComparer.OrdinalIgnoreCase)
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// For an event filter, Query holds its WQL text and Details holds the namespace it
        /// watches.
        /// </summary>
        private static void AppendWmiEventFilters(ManagementScope scope, List<WmiPersistenceInfo> entries)
        {
            foreach (ManagementObject entry in QueryWmi(scope, "SELECT Name, EventNamespace, Query FROM __EventFilter"))
            {
                entries.Add(new WmiPersistenceInfo
                {
                    SurfaceType = "WMI event filter",
                    Name = entry["Name"]?.ToString() ?? string.Empty,
                    Query = entry["Query"]?.ToString() ?? string.Empty,
                    Details = entry["EventNamespace"]?.ToString() ?? string.Empty
                });
            }
        }

        /// <summary>
        /// Builds CommandLine from the executable path and the template. If the path is "C:\a.exe"
        /// and the template is empty, the joined "C:\a.exe " is trimmed to "C:\a.exe"; if the path
        /// is blank, the template is used as it is.
        /// </summary>
        private static void AppendWmiCommandConsumers(ManagementScope scope, List<WmiPersistenceInfo> entries)
        {
            foreach (ManagementObject entry in QueryWmi(scope, "SELECT Name, CommandLineTemplate, ExecutablePath, WorkingDirectory FROM CommandLineEventConsumer"))
            {
                var executablePath = entry["ExecutablePath"]?.ToString() ?? string.Empty;
                var commandLineTemplate = entry["CommandLineTemplate"]?.ToString() ?? string.Empty;
                entries.Add(new WmiPersistenceInfo
                {
                    SurfaceType = "WMI command consumer",
                    Name = entry["Name"]?.ToString() ?? string.Empty,
                    CommandLine = string.IsNullOrWhiteSpace(executablePath)
                        ? commandLineTemplate
                        : (executablePath + " " + commandLineTemplate).Trim(),
                    Details = entry["WorkingDirectory"]?.ToString() ?? string.Empty
                });
            }
        }

        /// <summary>
        /// CommandLine holds the script file name. Details is chosen by FirstNonEmpty from the
        /// scripting engine name and the inline script text, which TruncateForSnapshot shortens
        /// with a limit of 800.
        /// </summary>
        private static void AppendWmiScriptConsumers(ManagementScope scope, List<WmiPersistenceInfo> entries)
        {
            foreach (ManagementObject entry in QueryWmi(scope, "SELECT Name, ScriptingEngine, ScriptFileName, ScriptText FROM ActiveScriptEventConsumer"))
            {
                entries.Add(new WmiPersistenceInfo
                {
                    SurfaceType = "WMI script consumer",
                    Name = entry["Name"]?.ToString() ?? string.Empty,
                    CommandLine = entry["ScriptFileName"]?.ToString() ?? string.Empty,
                    Details = FirstNonEmpty(
                        entry["ScriptingEngine"]?.ToString() ?? string.Empty,
                        TruncateForSnapshot(entry["ScriptText"]?.ToString() ?? string.Empty, 800))
                });
            }
        }
    }
}
