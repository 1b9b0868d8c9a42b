/*
 * Builds inventory data for a Windows machine: BitLocker state of the system volume, and the
 * elevated services, elevated scheduled tasks and machine-wide startup commands whose executables
 * standard users could replace or pre-empt. Also collects version details of fixed system
 * binaries, Run-key entries, and account-name and registry checks. CreateStandardUserSidSet first
 * builds the set of identities that count as standard users. Each Append*EscalationSurfaces method
 * then turns a command line into a path with ExtractExecutablePath and checks that path's ACL with
 * FindWritableIdentity. The service and task methods also probe space-split prefixes of unquoted
 * paths, and every finding is added to a list the caller owns.
 */
using System.Diagnostics;
using System.Management;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using SolleTor.Keeper.Contracts;
using IMachineSnapshotProvider = SolleTor.Keeper.Core.IMachineSnapshotProvider;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    private sealed partial record LocalUserInfo(
        string Name,
        string FullName,
        string Sid,
        bool IsEnabled,
        bool? PasswordRequired);

    /// <summary>
    /// Calls GetProtectionStatus and then GetConversionStatus on a WMI volume object and stops at
    /// the first nonzero ReturnValue, returning a snapshot with IsStatusAvailable false.
    /// IsProtected is true only when the protection status equals 1, so a null status gives false.
    /// </summary>
    private static BitLockerProtectionSnapshot CreateBitLockerProtectionSnapshot(ManagementObject volume, string systemVolume)
    {
        // A ReturnValue of 0 means the WMI call succeeded. A missing or unconvertible ReturnValue
        // comes back as null, which also compares unequal to 0, so it takes the failure branch and
        // prints an empty code in the message.
        using var protectionStatus = volume.InvokeMethod("GetProtectionStatus", null, null);
        var protectionReturnValue = GetUInt32(protectionStatus, "ReturnValue");
        if (protectionReturnValue != 0)
        {
            return new BitLockerProtectionSnapshot
            {
                IsStatusAvailable = false,
                Volume = systemVolume,
                ProtectionStatus = "Unknown",
                ConversionStatus = "Unknown",
                Error = $"BitLocker protection status returned code {protectionReturnValue}."
            };
        }

        // Read only after the success check, so the failure snapshot above reports "Unknown"
        // instead of a value from a failed call.
        var protectionStatusValue = GetUInt32(protectionStatus, "ProtectionStatus");

        using var conversionStatus = volume.InvokeMethod("GetConversionStatus", null, null);
        var conversionReturnValue = GetUInt32(conversionStatus, "ReturnValue");
        if (conversionReturnValue != 0)
        {
            // The protection status already read is kept even though the conversion query failed,
            // so partial information survives.
            return new BitLockerProtectionSnapshot
            {
                IsStatusAvailable = false,
                Volume = systemVolume,
                ProtectionStatus = FormatBitLockerProtectionStatus(protectionStatusValue),
                ConversionStatus = "Unknown",
                Error = $"BitLocker conversion status returned code {conversionReturnValue}."
            };
        }

        var conversionStatusValue = GetUInt32(conversionStatus, "ConversionStatus");
        // Both WMI calls succeeded here; EncryptionPercentage stays null if the property is absent
        // or cannot be converted.
        return new BitLockerProtectionSnapshot
        {
            IsStatusAvailable = true,
            IsProtected = protectionStatusValue == 1,
            IsEncrypted = IsBitLockerEncrypted(conversionStatusValue),
            Volume = systemVolume,
            ProtectionStatus = FormatBitLockerProtectionStatus(protectionStatusValue),
            ConversionStatus = FormatBitLockerConversionStatus(conversionStatusValue),
            EncryptionPercentage = GetNullableInt32(conversionStatus, "EncryptionPercentage")
        };
    }

    /// <summary>
    /// For volumes that could not be queried at all. requiresElevation only changes the
    /// ProtectionStatus text and the RequiresElevation flag, and IsProtected and IsEncrypted keep
    /// their default values.
    /// </summary>
    private static BitLockerProtectionSnapshot CreateUnavailableBitLockerSnapshot(
        string systemVolume,
        bool requiresElevation,
        string error)
    {
        return new BitLockerProtectionSnapshot
        {
            IsStatusAvailable = false,
            RequiresElevation = requiresElevation,
            Volume = systemVolume,
            ProtectionStatus = requiresElevation ? "Administrator rights required" : "Unknown",
            ConversionStatus = "Unknown",
            Error = error
        };
    }

    /// <summary>
    /// Derives the bare drive from the system directory, e.g. "C:\Windows\system32" gives root
    /// "C:\" and then "C:" once separators are trimmed. It falls back to the SystemDrive variable,
    /// and then to "C:".
    /// </summary>
    private static string GetSystemVolume()
    {
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
        var normalized = string.IsNullOrWhiteSpace(systemDrive)
            ? Environment.GetEnvironmentVariable("SystemDrive")
            : systemDrive.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return string.IsNullOrWhiteSpace(normalized) ? "C:" : normalized;
    }

    /// <summary>
    /// Null (status missing or unconvertible) and the decrypted or decrypting states 0, 3 and 5 all
    /// give false.
    /// </summary>
    private static bool IsBitLockerEncrypted(uint? conversionStatus)
    {
        // Fully encrypted, encryption in progress, and encryption paused states.
        return conversionStatus is 1 or 2 or 4;
    }

    /// <summary>
    /// Value 2, null and every unlisted value all map to "Unknown".
    /// </summary>
    private static string FormatBitLockerProtectionStatus(uint? status)
    {
        return status switch
        {
            0 => "Off",
            1 => "On",
            2 => "Unknown",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Null and any value outside 0 to 5 map to "Unknown".
    /// </summary>
    private static string FormatBitLockerConversionStatus(uint? status)
    {
        return status switch
        {
            0 => "Fully decrypted",
            1 => "Fully encrypted",
            2 => "Encryption in progress",
            3 => "Decryption in progress",
            4 => "Encryption paused",
            5 => "Decryption paused",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// A null object or a null property gives null. Conversion failures also give null instead of
    /// throwing, e.g. a negative number overflows uint.
    /// </summary>
    private static uint? GetUInt32(ManagementBaseObject? value, string propertyName)
    {
        var rawValue = value?[propertyName];
        if (rawValue is null)
        {
            return null;
        }

        try
        {
            return Convert.ToUInt32(rawValue, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same null-on-failure rules as GetUInt32, but for a signed 32-bit result.
    /// </summary>
    private static int? GetNullableInt32(ManagementBaseObject? value, string propertyName)
    {
        var rawValue = value?[propertyName];
        if (rawValue is null)
        {
            return null;
        }

        try
        {
            return Convert.ToInt32(rawValue, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Seeds the set with Everyone, Authenticated Users, BUILTIN\Users and INTERACTIVE, then adds
    /// the SID of each enabled local account not flagged as administrator. SecurityIdentifier
    /// compares by value, so duplicates collapse in the HashSet.
    /// </summary>
    private static HashSet<SecurityIdentifier> CreateStandardUserSidSet(IReadOnlyCollection<LocalUserAccount> localUsers)
    {
        var sids = new HashSet<SecurityIdentifier>
        {
            new(WellKnownSidType.WorldSid, null),
            new(WellKnownSidType.AuthenticatedUserSid, null),
            new(WellKnownSidType.BuiltinUsersSid, null),
            new(WellKnownSidType.InteractiveSid, null)
        };

        // Disabled accounts, administrators and accounts with blank SIDs never reach the parse
        // step.
        foreach (var candidate in localUsers
                     .Where(user => user is { IsEnabled: true, IsAdministrator: false } && !string.IsNullOrWhiteSpace(user.Sid))
                     .Select(user => user.Sid))
        {
            try
            {
                sids.Add(new SecurityIdentifier(candidate));
            }
            catch (ArgumentException)
            {
                // Ignore malformed SID values from local account enumeration.
            }
        }

        return sids;
    }

    private static void AppendServiceEscalationSurfaces(List<PrivilegeEscalationSurface> surfaces, IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
        try
        {
            // Only the columns read below are requested from Win32_Service.
            using var searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, StartName, PathName, StartMode, State FROM Win32_Service");

            foreach (ManagementObject service in searcher.Get())
            {
                // A service with no PathName becomes an empty command line, and later checks treat
                // that as no file, so nothing is writable.
                var commandLine = service["PathName"]?.ToString() ?? string.Empty;
                var executablePath = ExtractExecutablePath(commandLine);
                var writableBy = FindWritableIdentity(executablePath, standardUserSids);
                // An empty StartName counts as elevated, as do the built-in system and service
                // accounts.
                var runsElevated = IsElevatedServiceAccount(service["StartName"]?.ToString());
                var unquotedWritableBy = FindWritableUnquotedPathIdentity(commandLine, standardUserSids);
                var hasUnquotedPath = !string.IsNullOrWhiteSpace(unquotedWritableBy);
                // Kept only if the service runs elevated and either its executable location or an
                // unquoted-path candidate is writable.
                if (!runsElevated || (string.IsNullOrWhiteSpace(writableBy) && !hasUnquotedPath))
                {
                    continue;
                }

                // RunsElevated is fixed to true because non-elevated services were skipped.
                // WritableBy prefers the identity found on the real executable over one found on
                // an unquoted candidate.
                surfaces.Add(new PrivilegeEscalationSurface
                {
                    SurfaceType = "Service",
                    Name = service["Name"]?.ToString() ?? string.Empty,
                    Source = service["DisplayName"]?.ToString() ?? string.Empty,
                    RunAsUser = service["StartName"]?.ToString() ?? string.Empty,
                    CommandLine = commandLine,
                    ExecutablePath = executablePath,
                    RunsElevated = true,
                    IsWritableByStandardUsers = !string.IsNullOrWhiteSpace(FirstNonEmpty(writableBy, unquotedWritableBy)),
                    WritableBy = FirstNonEmpty(writableBy, unquotedWritableBy),
                    HasUnquotedPath = hasUnquotedPath,
                    RiskReason = BuildPrivilegeSurfaceReason(writableBy, hasUnquotedPath)
                });
            }
        }
        catch (ManagementException)
        {
            // Skip service escalation inventory when service queries are blocked.
        }
    }

    /// <summary>
    /// Works like the service scan over tasks collected elsewhere, but a command that looks like it
    /// edits administrators qualifies on its own. Such a task can therefore be reported with
    /// IsWritableByStandardUsers false.
    /// </summary>
    private static void AppendScheduledTaskEscalationSurfaces(
        List<PrivilegeEscalationSurface> surfaces,
        IReadOnlyCollection<ScheduledTaskInfo> scheduledTasks,
        IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
        foreach (var task in scheduledTasks)
        {
            var executablePath = ExtractExecutablePath(task.CommandLine);
            var writableBy = FindWritableIdentity(executablePath, standardUserSids);
            var runsElevated = IsElevatedTaskPrincipal(task.RunAsUser, task.RunLevel);
            var unquotedWritableBy = FindWritableUnquotedPathIdentity(task.CommandLine, standardUserSids);
            var hasUnquotedPath = !string.IsNullOrWhiteSpace(unquotedWritableBy);
            // Computed for every task so the RiskReason below can prefer the suspicious-command
            // wording over the ACL-based reason.
            var hasSuspiciousCommand = IsSuspiciousElevatedCommand(task.CommandLine);

            if (!runsElevated || (string.IsNullOrWhiteSpace(writableBy) && !hasUnquotedPath && !hasSuspiciousCommand))
            {
                continue;
            }

            surfaces.Add(new PrivilegeEscalationSurface
            {
                SurfaceType = "Scheduled task",
                Name = string.IsNullOrWhiteSpace(task.Path) ? task.Name : task.Path,
                Source = "Task Scheduler",
                RunAsUser = task.RunAsUser,
                CommandLine = task.CommandLine,
                ExecutablePath = executablePath,
                RunsElevated = true,
                IsWritableByStandardUsers = !string.IsNullOrWhiteSpace(FirstNonEmpty(writableBy, unquotedWritableBy)),
                WritableBy = FirstNonEmpty(writableBy, unquotedWritableBy),
                HasUnquotedPath = hasUnquotedPath,
                RiskReason = hasSuspiciousCommand
                    ? "Elevated scheduled task command appears to contain suspicious instructions to alter local administrators."
                    : BuildPrivilegeSurfaceReason(writableBy, hasUnquotedPath)
            });
        }
    }

    /// <summary>
    /// Checks only machine-wide entries and only the executable's own location; unquoted prefixes
    /// are not probed. RunsElevated is false because these commands run as whoever logs on.
    /// </summary>
    private static void AppendStartupEscalationSurfaces(
        List<PrivilegeEscalationSurface> surfaces,
        IReadOnlyCollection<StartupEntryInfo> startupEntries,
        IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
        // IsMachineWideStartupEntry filters on the Source text built when entries were collected.
        foreach (var entry in startupEntries.Where(IsMachineWideStartupEntry))
        {
            var executablePath = ExtractExecutablePath(entry.CommandLine);
            var writableBy = FindWritableIdentity(executablePath, standardUserSids);
            if (string.IsNullOrWhiteSpace(writableBy))
            {
                continue;
            }

            surfaces.Add(new PrivilegeEscalationSurface
            {
                SurfaceType = "Machine startup",
                Name = entry.Name,
                Source = entry.Source,
                RunAsUser = "Interactive logon",
                CommandLine = entry.CommandLine,
                ExecutablePath = executablePath,
                RunsElevated = false,
                IsWritableByStandardUsers = true,
                WritableBy = writableBy,
                RiskReason = "Machine-wide startup command is writable by a standard user."
            });
        }
    }

    /// <summary>
    /// A substring test on Source. AppendRunKeyEntries builds Source from the RegistryHive name, so
    /// hive LocalMachine gives text starting "LocalMachine\" and matches here.
    /// </summary>
    private static bool IsMachineWideStartupEntry(StartupEntryInfo entry)
    {
        return entry.Source.Contains("LocalMachine", StringComparison.OrdinalIgnoreCase) ||
               entry.Source.Contains("CommonStartupFolder", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A case-insensitive substring test for commands that touch local administrators or user
    /// accounts. Because &amp;&amp; binds tighter than ||, "add-localgroupmember" counts only when
    /// "administrators" also appears. Example: "cmd /c NET LocalGroup Administrators x /add"
    /// lowercases to contain "net localgroup administrators" and returns true.
    /// </summary>
    private static bool IsSuspiciousElevatedCommand(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return false;
        }

        var normalized = commandLine.ToLowerInvariant();
        return normalized.Contains("net localgroup administrators") ||
               normalized.Contains("net user") ||
               normalized.Contains("add-localgroupmember") && normalized.Contains("administrators") ||
               normalized.Contains("net.exe localgroup administrators");
    }

    /// <summary>
    /// Blank StartName counts as elevated. Otherwise the name must equal one of the listed
    /// spellings exactly, ignoring case.
    /// </summary>
    private static bool IsElevatedServiceAccount(string? startName)
    {
        return string.IsNullOrWhiteSpace(startName) ||
               string.Equals(startName, "LocalSystem", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(startName, "Local Service", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(startName, "Network Service", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(startName, "NT AUTHORITY\\LocalService", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(startName, "NT AUTHORITY\\NetworkService", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(startName, "NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A task counts as elevated if it runs as SYSTEM in either spelling, or if its run level is
    /// given as "1" or as "Highest".
    /// </summary>
    private static bool IsElevatedTaskPrincipal(string? runAsUser, string? runLevel)
    {
        return string.Equals(runAsUser, "SYSTEM", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(runAsUser, "NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(runLevel, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(runLevel, "Highest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks the wording from which of the two findings hold. When writableBy is blank, the
    /// unquoted-path message is returned whether or not hasUnquotedPath is set.
    /// </summary>
    private static string BuildPrivilegeSurfaceReason(string writableBy, bool hasUnquotedPath)
    {
        if (!string.IsNullOrWhiteSpace(writableBy) && hasUnquotedPath)
        {
            return $"Elevated command is writable by {writableBy} and uses an unquoted path with spaces.";
        }

        if (!string.IsNullOrWhiteSpace(writableBy))
        {
            return $"Elevated command is writable by {writableBy}.";
        }

        return "Elevated command uses an unquoted path with spaces.";
    }

    /// <summary>
    /// Returns the first standard-user identity that can write a location Windows could resolve for
    /// an unquoted path with spaces. Example: for C:\Program Files\My App\app.exe the candidates
    /// are C:\Program.exe, C:\Program Files\My.exe, then the full path. Because the full path is
    /// itself a candidate, a writable executable on such a path also sets HasUnquotedPath.
    /// </summary>
    private static string FindWritableUnquotedPathIdentity(string? commandLine, IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
        if (!HasUnquotedExecutablePath(commandLine))
        {
            return string.Empty;
        }

        foreach (var candidate in GetUnquotedExecutableCandidatePaths(ExtractExecutablePath(commandLine)))
        {
            var writableBy = FindWritableIdentity(candidate, standardUserSids);
            if (!string.IsNullOrWhiteSpace(writableBy))
            {
                return writableBy;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Resolves the path to an existing file, or to the nearest existing parent folder, and reads
    /// its explicit and inherited ACL rules as SIDs. It first collects standard-user SIDs that are
    /// denied write rights, then returns the first Allow rule granting write rights to a
    /// standard-user SID not in that denied set. A deny excludes only the exact SID it names.
    /// </summary>
    private static string FindWritableIdentity(string? executablePath, IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
        var securityPath = ResolveExistingSecurityPath(executablePath, out var isDirectory);
        if (string.IsNullOrWhiteSpace(securityPath))
        {
            return string.Empty;
        }

        try
        {
            // File.Exists picks the file or the directory ACL API; ResolveExistingSecurityPath
            // guarantees one of them exists.
            AuthorizationRuleCollection rules = File.Exists(securityPath)
                ? new FileInfo(securityPath).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier))
                : new DirectoryInfo(securityPath).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));

            // Translated rules whose identity could not become a SecurityIdentifier fail the
            // pattern checks below and are ignored.
            var fileSystemRules = rules.OfType<FileSystemAccessRule>().ToArray();
            var deniedSids = fileSystemRules
                .Where(rule =>
                    rule.AccessControlType == AccessControlType.Deny &&
                    rule.IdentityReference is SecurityIdentifier ruleSid &&
                    standardUserSids.Contains(ruleSid) &&
                    HasMeaningfulWriteRights(rule.FileSystemRights, isDirectory))
                .Select(rule => (SecurityIdentifier)rule.IdentityReference)
                .ToHashSet();

            foreach (var rule in fileSystemRules)
            {
                // Inherit-only rules apply to children, not to this object, so they cannot grant
                // write access to it.
                if (rule.AccessControlType != AccessControlType.Allow ||
                    (rule.PropagationFlags & PropagationFlags.InheritOnly) == PropagationFlags.InheritOnly)
                {
                    continue;
                }

                if (rule.IdentityReference is not SecurityIdentifier standardUserSid ||
                    deniedSids.Contains(standardUserSid) ||
                    !standardUserSids.Contains(standardUserSid))
                {
                    continue;
                }

                if (HasMeaningfulWriteRights(rule.FileSystemRights, isDirectory))
                {
                    // Returns on the first qualifying rule, so when several identities could
                    // write, the one reported depends on rule order.
                    return DescribeSid(standardUserSid);
                }
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or ArgumentException or SystemException)
        {
            // An ACL that cannot be read is reported as not writable.
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Strips whitespace and surrounding quotes, expands variables, and rejects relative paths. An
    /// existing path is returned as is; otherwise its existing parent folder is returned flagged as
    /// a directory, so a missing executable is judged by whether it could be created. Example:
    /// "%SystemRoot%\foo.exe" expands under the Windows folder, and if foo.exe is absent that
    /// folder is returned.
    /// </summary>
    private static string ResolveExistingSecurityPath(string? executablePath, out bool isDirectory)
    {
        isDirectory = false;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return string.Empty;
        }

        var expandedPath = Environment.ExpandEnvironmentVariables(executablePath.Trim().Trim('"'));
        if (!Path.IsPathRooted(expandedPath))
        {
            return string.Empty;
        }

        if (File.Exists(expandedPath) || Directory.Exists(expandedPath))
        {
            // Set from Directory.Exists so a path naming a folder gets the directory rules in
            // HasMeaningfulWriteRights.
            isDirectory = Directory.Exists(expandedPath);
            return expandedPath;
        }

        // A root such as "C:\" has no parent, so a missing root-level path resolves to empty.
        var parentDirectory = Path.GetDirectoryName(expandedPath);
        if (string.IsNullOrWhiteSpace(parentDirectory) || !Directory.Exists(parentDirectory))
        {
            return string.Empty;
        }

        isDirectory = true;
        return parentDirectory;
    }

    /// <summary>
    /// FullControl, Modify and Delete are masks of several bits, so each counts only when all its
    /// bits are granted.
    /// </summary>
    private static bool HasMeaningfulWriteRights(FileSystemRights rights, bool isDirectory)
    {
        if ((rights & FileSystemRights.FullControl) == FileSystemRights.FullControl ||
            (rights & FileSystemRights.Modify) == FileSystemRights.Modify ||
            (rights & FileSystemRights.Delete) == FileSystemRights.Delete)
        {
            return true;
        }

        // On a directory, CreateFiles means adding files, which is enough to plant an executable
        // next to the target; AppendData there only allows creating subdirectories.
        if (isDirectory)
        {
            return (rights & FileSystemRights.CreateFiles) == FileSystemRights.CreateFiles ||
                   (rights & FileSystemRights.DeleteSubdirectoriesAndFiles) == FileSystemRights.DeleteSubdirectoriesAndFiles;
        }

        // On a file, CreateFiles shares its bit with WriteData, so either overwriting or appending
        // data counts.
        return (rights & FileSystemRights.CreateFiles) == FileSystemRights.CreateFiles ||
               (rights & FileSystemRights.AppendData) == FileSystemRights.AppendData;
    }

    /// <summary>
    /// Returns an account name such as BUILTIN\Users when the SID maps; otherwise it returns the
    /// raw SID string. Only the not-mapped exception is caught.
    /// </summary>
    private static string DescribeSid(SecurityIdentifier sid)
    {
        try
        {
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return sid.Value;
        }
    }

    /// <summary>
    /// Expands variables first. A quoted command yields the text between the first two quotes, e.g.
    /// "\"C:\Program Files\App\app.exe\" -x" gives C:\Program Files\App\app.exe.
    /// </summary>
    private static string ExtractExecutablePath(string? commandLine)
    {
        var trimmed = Environment.ExpandEnvironmentVariables((commandLine ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        if (trimmed.StartsWith('"'))
        {
            var secondQuote = trimmed.IndexOf('"', 1);
            // With no closing quote or with empty quotes (index at most 1), the whole string is
            // used with its outer quotes trimmed.
            return secondQuote > 1 ? trimmed[1..secondQuote] : trimmed.Trim('"');
        }

        // Extensions are tried in list order, not by position, and the first one found anywhere in
        // the text sets the cut. The cut keeps everything up to and including that extension,
        // spaces included.
        foreach (var extension in new[] { ".exe", ".dll", ".cmd", ".bat", ".ps1", ".vbs", ".js", ".lnk", ".com" })
        {
            var extensionIndex = trimmed.IndexOf(extension, StringComparison.OrdinalIgnoreCase);
            if (extensionIndex >= 0)
            {
                return trimmed[..(extensionIndex + extension.Length)].Trim();
            }
        }

        // With no known extension, the path ends at the first space.
        var firstSpace = trimmed.IndexOf(' ');
        return firstSpace > 0 ? trimmed[..firstSpace] : trimmed;
    }

    /// <summary>
    /// Lazily yields one ".exe" candidate for each space in a rooted path, shortest first, and
    /// finally the full path. A relative or blank path yields nothing.
    /// </summary>
    private static IEnumerable<string> GetUnquotedExecutableCandidatePaths(string executablePath)
    {
        var expanded = Environment.ExpandEnvironmentVariables((executablePath ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(expanded) || !Path.IsPathRooted(expanded))
        {
            yield break;
        }

        foreach (var spaceIndex in GetAllIndexesOf(expanded, ' '))
        {
            var candidate = expanded[..spaceIndex] + ".exe";
            if (Path.IsPathRooted(candidate))
            {
                yield return candidate;
            }
        }

        // Last candidate, so the real executable is checked after every shorter prefix.
        yield return expanded;
    }

    /// <summary>
    /// True only when the command does not start with a quote and the extracted path both contains
    /// a space and is rooted.
    /// </summary>
    private static bool HasUnquotedExecutablePath(string? commandLine)
    {
        var trimmed = Environment.ExpandEnvironmentVariables((commandLine ?? string.Empty).Trim());
        var executablePath = ExtractExecutablePath(trimmed);
        return !string.IsNullOrWhiteSpace(trimmed) &&
               !trimmed.StartsWith('"') &&
               executablePath.Contains(' ') &&
               Path.IsPathRooted(executablePath);
    }

    /// <summary>
    /// Lazily yields each position of target, in ascending order; an empty string yields nothing.
    /// </summary>
    private static IEnumerable<int> GetAllIndexesOf(string value, char target)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] == target)
            {
                yield return index;
            }
        }
    }

    /// <summary>
    /// Whitespace-only values count as empty, and the result is an empty string when none
    /// qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Opens the key read-only under HKEY_LOCAL_MACHINE and disposes it immediately; only its
    /// presence matters.
    /// </summary>
    private static bool RegistryKeyExists(string subKeyPath)
    {
        using var key = Registry.LocalMachine.OpenSubKey(subKeyPath);
        return key is not null;
    }

    /// <summary>
    /// Null when the key or the value is missing; non-string values come back as their ToString
    /// text, e.g. a DWORD as decimal digits.
    /// </summary>
    private static string? ReadRegistryString(string subKeyPath, string valueName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(subKeyPath);
        return key?.GetValue(valueName)?.ToString();
    }

    /// <summary>
    /// A task matches by either of two full paths or by either bare name, ignoring case, so a
    /// same-named task in another folder also matches.
    /// </summary>
    private static bool IsFamilySafetyTask(ScheduledTaskInfo task)
    {
        return string.Equals(task.Path, "\\Microsoft\\Windows\\Shell\\FamilySafetyMonitor", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(task.Path, "\\Microsoft\\Windows\\Shell\\FamilySafetyRefreshTask", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(task.Name, "FamilySafetyMonitor", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(task.Name, "FamilySafetyRefreshTask", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Yields one entry for each of the six listed names in the System folder, present or not.
    /// </summary>
    private static List<FamilySafetySystemFile> GetFamilySafetySystemFiles()
    {
        var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        return new[]
            {
                "Wpc.dll",
                "WpcApi.dll",
                "WpcDesktopMonSvc.dll",
                "WpcMon.exe",
                "WpcRefreshTask.dll",
                "WpcWebFilter.dll"
            }
            .Select(fileName => CreateFamilySafetySystemFile(Path.Combine(systemDirectory, fileName), fileName))
            .ToList();
    }

    /// <summary>
    /// Missing files get only name, path and Exists false. For present files, a blank version
    /// becomes null and the UTC write time is wrapped with a zero offset.
    /// </summary>
    private static FamilySafetySystemFile CreateFamilySafetySystemFile(string filePath, string fileName)
    {
        if (!File.Exists(filePath))
        {
            return new FamilySafetySystemFile
            {
                Name = fileName,
                Path = filePath,
                Exists = false
            };
        }

        // FileVersion comes from the file's version resource and can be null or empty.
        var version = FileVersionInfo.GetVersionInfo(filePath).FileVersion;
        return new FamilySafetySystemFile
        {
            Name = fileName,
            Path = filePath,
            Exists = true,
            Version = string.IsNullOrWhiteSpace(version) ? null : version,
            LastWriteUtc = new DateTimeOffset(File.GetLastWriteTimeUtc(filePath), TimeSpan.Zero)
        };
    }

    /// <summary>
    /// Records the five binaries in the System folder. OriginalFilename comes from each file's
    /// version resource, so it can differ from Name when another binary sits under this name.
    /// </summary>
    private static List<SystemFileIntegrityInfo> GetAccessibilityBinaries()
    {
        var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        return new[] { "utilman.exe", "osk.exe", "narrator.exe", "magnify.exe", "sethc.exe" }
            .Select(fileName =>
            {
                var filePath = Path.Combine(systemDirectory, fileName);
                var exists = File.Exists(filePath);
                // Version info is read only for files that exist; missing files leave Version and
                // OriginalFilename null.
                var info = exists ? FileVersionInfo.GetVersionInfo(filePath) : null;
                return new SystemFileIntegrityInfo
                {
                    Name = fileName,
                    Path = filePath,
                    Exists = exists,
                    Version = info?.FileVersion,
                    OriginalFilename = info?.OriginalFilename
                };
            })
            .ToList();
    }

    /// <summary>
    /// Opens the hive in the process's default registry view and adds one entry per value with
    /// non-blank data. A missing subkey adds nothing.
    /// </summary>
    private static void AppendRunKeyEntries(
        List<StartupEntryInfo> entries,
        RegistryHive hive,
        string subKeyPath)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
        using var key = baseKey.OpenSubKey(subKeyPath);
        if (key is null)
        {
            return;
        }

        foreach (var valueName in key.GetValueNames())
        {
            // Values are converted with ToString, so non-string data still becomes text.
            var commandLine = key.GetValue(valueName)?.ToString();
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                continue;
            }

            entries.Add(new StartupEntryInfo
            {
                Name = valueName,
                Source = $"{hive}\\{subKeyPath}",
                CommandLine = commandLine
            });
        }
    }

    private static bool MatchesUserName(string? left, string? right)
    {
        static string Normalize(string? value)
        {
            var normalized = (value ?? string.Empty).Trim();
            var separatorIndex = normalized.LastIndexOf('\\');
            return separatorIndex >= 0
                ? normalized[(separatorIndex + 1)..]
                : normalized;
        }

        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches three built-in names directly; otherwise it parses the SID and checks for the
    /// account administrator SID. Blank or malformed SID text gives false.
    /// </summary>
    private static bool IsBuiltInAccount(string userName, string sidValue)
    {
        if (string.Equals(userName, "Administrator", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(userName, "DefaultAccount", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(userName, "WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(sidValue))
        {
            return false;
        }

        try
        {
            var sid = new SecurityIdentifier(sidValue);
            return sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// A text-only check: the name Administrator, or a SID ending in relative ID 500, which Windows
    /// assigns to the built-in Administrator. No SID parsing is done.
    /// </summary>
    private static bool IsBuiltInAdministratorAccount(string userName, string sidValue)
    {
        return string.Equals(userName, "Administrator", StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(sidValue) && sidValue.EndsWith("-500", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Expands variables; a rooted result is normalized, and a relative one is resolved under
    /// dataRootPath. E.g. "logs\keeper.log" under "D:\data" gives "D:\data\logs\keeper.log". A null
    /// or blank setting resolves to dataRootPath itself.
    /// </summary>
    private static string ResolveFilePath(string dataRootPath, string configuredPath)
    {
        var expanded = Environment.ExpandEnvironmentVariables((configuredPath ?? string.Empty).Trim());
        if (Path.IsPathRooted(expanded))
        {
            return Path.GetFullPath(expanded);
        }

        return Path.GetFullPath(Path.Combine(dataRootPath, expanded));
    }
}
