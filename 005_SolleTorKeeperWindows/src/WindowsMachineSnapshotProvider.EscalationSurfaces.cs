/*
 * Builds the Windows-specific parts of a machine snapshot. It reads BitLocker status for the
 * system volume through WMI volume methods. It also lists privilege-escalation surfaces: elevated
 * services, elevated scheduled tasks and machine-wide startup entries whose executable, or a
 * candidate from an unquoted path, grants write rights to a set of standard-user SIDs. Write
 * access is judged from the file or folder ACL: a standard-user SID with a write-capable deny rule
 * has all its allow rules ignored, inherit-only allow rules are skipped, and rights are weighed
 * differently for files and directories. Further helpers read HKLM keys, list Family Safety and
 * accessibility files with their versions, collect Run-key entries, compare account names and
 * resolve configured paths against a data root.
 */
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.ServiceProcess;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using SolleTor.Keeper.DeviceIdentity;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

public sealed partial class WindowsMachineSnapshotProvider : IMachineSnapshotProvider
{
    /// <summary>
    /// Calls GetProtectionStatus and then GetConversionStatus. A nonzero ReturnValue from either
    /// call stops early with IsStatusAvailable false, but keeps any protection status already read.
    /// For example, if protection returns 0 with status 1 and conversion then fails, the result has
    /// ProtectionStatus "On" and ConversionStatus "Unknown".
    /// </summary>
    private static BitLockerProtectionSnapshot CreateBitLockerProtectionSnapshot(ManagementObject volume, string systemVolume)
    {
        using var protectionResult = volume.InvokeMethod("GetProtectionStatus", null, null);
        // GetUInt32 yields null for a missing value, and null != 0 is true, so an absent
        // ReturnValue is treated as a failure.
        var protectionReturnCode = GetUInt32(protectionResult, "ReturnValue");
        if (protectionReturnCode != 0)
        {
            return new BitLockerProtectionSnapshot
            {
                IsStatusAvailable = false,
                Volume = systemVolume,
                ProtectionStatus = "Unknown",
                ConversionStatus = "Unknown",
                Error = $"BitLocker protection status returned code {protectionReturnCode}."
            };
        }

        var protectionStatus = GetUInt32(protectionResult, "ProtectionStatus");
        using var conversionResult = volume.InvokeMethod("GetConversionStatus", null, null);
        var conversionReturnCode = GetUInt32(conversionResult, "ReturnValue");
        if (conversionReturnCode != 0)
        {
            return new BitLockerProtectionSnapshot
            {
                IsStatusAvailable = false,
                Volume = systemVolume,
                ProtectionStatus = FormatBitLockerProtectionStatus(protectionStatus),
                ConversionStatus = "Unknown",
                Error = $"BitLocker conversion status returned code {conversionReturnCode}."
            };
        }

        var conversionStatus = GetUInt32(conversionResult, "ConversionStatus");
        return new BitLockerProtectionSnapshot
        {
            IsStatusAvailable = true,
            IsProtected = protectionStatus == 1,
            IsEncrypted = IsBitLockerEncrypted(conversionStatus),
            Volume = systemVolume,
            ProtectionStatus = FormatBitLockerProtectionStatus(protectionStatus),
            ConversionStatus = FormatBitLockerConversionStatus(conversionStatus),
            EncryptionPercentage = GetNullableInt32(conversionResult, "EncryptionPercentage")
        };
    }

    /// <summary>
    /// When elevation is required, the protection text tells the reader that administrator rights
    /// are needed instead of showing "Unknown".
    /// </summary>
    private static BitLockerProtectionSnapshot CreateUnavailableBitLockerSnapshot(string systemVolume, bool requiresElevation, string error)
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
    /// Takes the drive from the system directory root: "C:\Windows\system32" gives the root "C:\",
    /// which is trimmed to "C:". If the root is blank it falls back to the SystemDrive variable,
    /// and then to "C:".
    /// </summary>
    private static string GetSystemVolume()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        var volume = string.IsNullOrWhiteSpace(root)
            ? Environment.GetEnvironmentVariable("SystemDrive")
            : root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.IsNullOrWhiteSpace(volume) ? "C:" : volume;
    }

    /// <summary>
    /// Conversion states 1, 2 and 4 (fully encrypted, encryption in progress and encryption paused,
    /// as labelled by the formatter below) count as encrypted; null and every other value do not.
    /// </summary>
    private static bool IsBitLockerEncrypted(uint? conversionStatus)
    {
        return conversionStatus is 1 or 2 or 4;
    }

    /// <summary>
    /// Status 2, null and any value not listed all map to "Unknown".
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
    /// Returns null instead of throwing when the object or the property value is null, or when
    /// conversion fails with a format, cast or overflow error; for example, a negative integer
    /// value overflows uint and yields null.
    /// </summary>
    private static uint? GetUInt32(ManagementBaseObject value, string propertyName)
    {
        var raw = value?[propertyName];
        if (raw is null)
        {
            return null;
        }

        try
        {
            return Convert.ToUInt32(raw, CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// This is the signed counterpart of GetUInt32, with the same null handling.
    /// </summary>
    private static int? GetNullableInt32(ManagementBaseObject value, string propertyName)
    {
        var raw = value?[propertyName];
        if (raw is null)
        {
            return null;
        }

        try
        {
            return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Starts from four broad well-known groups and then adds each enabled, non-administrator local
    /// user that has a non-blank SID. A SID string that cannot be parsed throws ArgumentException
    /// and is skipped, and the set drops duplicates.
    /// </summary>
    private static HashSet<SecurityIdentifier> CreateStandardUserSidSet(IReadOnlyCollection<LocalUserAccount> localUsers)
    {
        var sids = new HashSet<SecurityIdentifier>
        {
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null)
        };

        foreach (var sidValue in localUsers
                     .Where(user => user is not null && user.IsEnabled && !user.IsAdministrator && !string.IsNullOrWhiteSpace(user.Sid))
                     .Select(user => user.Sid))
        {
            try
            {
                sids.Add(new SecurityIdentifier(sidValue));
            }
            catch (ArgumentException)
            {
            }
        }

        return sids;
    }

    /// <summary>
    /// Enumerates Win32_Service through WMI. A service is reported only if it runs under an account
    /// counted as elevated and either its executable or an unquoted-path candidate is writable by a
    /// standard-user SID. A ManagementException keeps the surfaces added before the failure.
    /// </summary>
    private static void AppendServiceEscalationSurfaces(List<PrivilegeEscalationSurface> surfaces, IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, StartName, PathName, StartMode, State FROM Win32_Service");
            foreach (ManagementObject service in searcher.Get())
            {
                var commandLine = service["PathName"]?.ToString() ?? string.Empty;
                var executablePath = ExtractExecutablePath(commandLine);
                var writableBy = FindWritableIdentity(executablePath, standardUserSids);
                // A blank StartName also counts as elevated; see IsElevatedServiceAccount.
                var runsElevated = IsElevatedServiceAccount(service["StartName"]?.ToString());
                var unquotedWritableBy = FindWritableUnquotedPathIdentity(commandLine, standardUserSids);
                var hasUnquotedPath = !string.IsNullOrWhiteSpace(unquotedWritableBy);
                // The identity with write access to the executable itself takes precedence over
                // one found through an unquoted-path candidate.
                var effectiveWritableBy = FirstNonEmpty(writableBy, unquotedWritableBy);
                if (!runsElevated || (string.IsNullOrWhiteSpace(writableBy) && !hasUnquotedPath))
                {
                    continue;
                }

                surfaces.Add(new PrivilegeEscalationSurface
                {
                    SurfaceType = "Service",
                    Name = service["Name"]?.ToString() ?? string.Empty,
                    Source = service["DisplayName"]?.ToString() ?? string.Empty,
                    RunAsUser = service["StartName"]?.ToString() ?? string.Empty,
                    CommandLine = commandLine,
                    ExecutablePath = executablePath,
                    RunsElevated = true,
                    IsWritableByStandardUsers = !string.IsNullOrWhiteSpace(effectiveWritableBy),
                    WritableBy = effectiveWritableBy,
                    HasUnquotedPath = hasUnquotedPath,
                    RiskReason = BuildPrivilegeSurfaceReason(writableBy, hasUnquotedPath)
                });
            }
        }
        catch (ManagementException)
        {
        }
    }

    /// <summary>
    /// A task qualifies when it runs elevated and is directly writable, has a writable unquoted
    /// candidate, or has a command matching the administrator-group patterns. A suspicious
    /// command's reason replaces the write-based reason.
    /// </summary>
    private static void AppendScheduledTaskEscalationSurfaces(List<PrivilegeEscalationSurface> surfaces, IReadOnlyCollection<ScheduledTaskInfo> scheduledTasks, IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
        foreach (var task in scheduledTasks)
        {
            var executablePath = ExtractExecutablePath(task.CommandLine);
            var writableBy = FindWritableIdentity(executablePath, standardUserSids);
            var runsElevated = IsElevatedTaskPrincipal(task.RunAsUser, task.RunLevel);
            var unquotedWritableBy = FindWritableUnquotedPathIdentity(task.CommandLine, standardUserSids);
            var hasUnquotedPath = !string.IsNullOrWhiteSpace(unquotedWritableBy);
            var effectiveWritableBy = FirstNonEmpty(writableBy, unquotedWritableBy);
            var isSuspicious = IsSuspiciousElevatedCommand(task.CommandLine);
            if (!runsElevated || (string.IsNullOrWhiteSpace(writableBy) && !hasUnquotedPath && !isSuspicious))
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
                IsWritableByStandardUsers = !string.IsNullOrWhiteSpace(effectiveWritableBy),
                WritableBy = effectiveWritableBy,
                HasUnquotedPath = hasUnquotedPath,
                RiskReason = isSuspicious
                    ? "Elevated scheduled task command appears to contain suspicious instructions to alter local administrators."
                    : BuildPrivilegeSurfaceReason(writableBy, hasUnquotedPath)
            });
        }
    }

    /// <summary>
    /// Only machine-wide entries are checked, and only for direct write access to the executable or
    /// its folder. These entries are recorded as not elevated because they run at interactive
    /// logon.
    /// </summary>
    private static void AppendStartupEscalationSurfaces(List<PrivilegeEscalationSurface> surfaces, IReadOnlyCollection<StartupEntryInfo> startupEntries, IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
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
    /// Matches the Source text built by AppendRunKeyEntries: RegistryHive.LocalMachine formats as
    /// "LocalMachine", so HKLM Run keys qualify.
    /// </summary>
    private static bool IsMachineWideStartupEntry(StartupEntryInfo entry)
    {
        return entry.Source.Contains("LocalMachine", StringComparison.OrdinalIgnoreCase)
            || entry.Source.Contains("CommonStartupFolder", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Performs case-insensitive substring checks on the lowered command. "net user" matches any
    /// net user command, while add-localgroupmember counts only when "administrators" also appears.
    /// </summary>
    private static bool IsSuspiciousElevatedCommand(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return false;
        }

        var normalized = commandLine.ToLowerInvariant();
        return normalized.Contains("net localgroup administrators")
            || normalized.Contains("net user")
            || (normalized.Contains("add-localgroupmember") && normalized.Contains("administrators"))
            || normalized.Contains("net.exe localgroup administrators");
    }

    /// <summary>
    /// Requires an exact, case-insensitive match on the short or NT AUTHORITY forms; a blank name
    /// also counts as elevated.
    /// </summary>
    private static bool IsElevatedServiceAccount(string startName)
    {
        return string.IsNullOrWhiteSpace(startName)
            || string.Equals(startName, "LocalSystem", StringComparison.OrdinalIgnoreCase)
            || string.Equals(startName, "Local Service", StringComparison.OrdinalIgnoreCase)
            || string.Equals(startName, "Network Service", StringComparison.OrdinalIgnoreCase)
            || string.Equals(startName, "NT AUTHORITY\\LocalService", StringComparison.OrdinalIgnoreCase)
            || string.Equals(startName, "NT AUTHORITY\\NetworkService", StringComparison.OrdinalIgnoreCase)
            || string.Equals(startName, "NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A task counts as elevated if it runs as SYSTEM (with or without the NT AUTHORITY prefix) or
    /// if its run level is "1" or "Highest".
    /// </summary>
    private static bool IsElevatedTaskPrincipal(string runAsUser, string runLevel)
    {
        return string.Equals(runAsUser, "SYSTEM", StringComparison.OrdinalIgnoreCase)
            || string.Equals(runAsUser, "NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase)
            || string.Equals(runLevel, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(runLevel, "Highest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With neither a writable identity nor an unquoted path, this still returns the unquoted-path
    /// message, so callers must filter such cases out first.
    /// </summary>
    private static string BuildPrivilegeSurfaceReason(string writableBy, bool hasUnquotedPath)
    {
        var isWritable = !string.IsNullOrWhiteSpace(writableBy);
        if (isWritable && hasUnquotedPath)
        {
            return "Elevated command is writable by " + writableBy + " and uses an unquoted path with spaces.";
        }

        if (isWritable)
        {
            return "Elevated command is writable by " + writableBy + ".";
        }

        return "Elevated command uses an unquoted path with spaces.";
    }

    /// <summary>
    /// Returns the first standard-user identity with write rights on any unquoted-path candidate,
    /// checking the shortest prefix first and the full path last; returns empty when the command is
    /// quoted or has no rooted path containing a space.
    /// </summary>
    private static string FindWritableUnquotedPathIdentity(string commandLine, IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
        if (!HasUnquotedExecutablePath(commandLine))
        {
            return string.Empty;
        }

        // Example: "C:\Program Files\My App\app.exe -x" extracts "C:\Program Files\My
        // App\app.exe", whose candidates are "C:\Program.exe", "C:\Program Files\My.exe" and then
        // the full path. A candidate that does not exist is checked through its parent folder.
        foreach (var candidatePath in GetUnquotedExecutableCandidatePaths(ExtractExecutablePath(commandLine)))
        {
            var writableBy = FindWritableIdentity(candidatePath, standardUserSids);
            if (!string.IsNullOrWhiteSpace(writableBy))
            {
                return writableBy;
            }
        }

        return string.Empty;
    }

    private static string FindWritableIdentity(string executablePath, IReadOnlyCollection<SecurityIdentifier> standardUserSids)
    {
        // isDirectory is true when the path is a folder, or when the file is missing and its
        // parent folder is used instead.
        var securityPath = ResolveExistingSecurityPath(executablePath, out var isDirectory);
        if (string.IsNullOrWhiteSpace(securityPath))
        {
            return string.Empty;
        }

        try
        {
            // File.Exists decides whether the file ACL or the directory ACL is read.
            CommonObjectSecurity security = File.Exists(securityPath)
                ? new FileInfo(securityPath).GetAccessControl()
                : new DirectoryInfo(securityPath).GetAccessControl();
            // Includes both explicit and inherited rules, with identities expressed as SIDs so
            // they can be compared against the standard-user set.
            var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>();
            // A SID with any write-capable deny rule has all of its allow rules ignored below,
            // regardless of which rights the deny rule covers.
            var deniedSids = rules
                .Where(rule => rule.AccessControlType == AccessControlType.Deny
                    && rule.IdentityReference is SecurityIdentifier sid
                    && standardUserSids.Contains(sid)
                    && HasMeaningfulWriteRights(rule.FileSystemRights, isDirectory))
                .Select(rule => (SecurityIdentifier)rule.IdentityReference)
                .ToHashSet();

            foreach (var rule in rules)
            {
                // Inherit-only rules apply to child objects, not to this file or folder, so they
                // are skipped.
                if (rule.AccessControlType != AccessControlType.Allow
                    || (rule.PropagationFlags & PropagationFlags.InheritOnly) == PropagationFlags.InheritOnly)
                {
                    continue;
                }

                if (rule.IdentityReference is SecurityIdentifier sid
                    && !deniedSids.Contains(sid)
                    && standardUserSids.Contains(sid)
                    && HasMeaningfulWriteRights(rule.FileSystemRights, isDirectory))
                {
                    // The first qualifying allow rule wins, and its SID is returned as an account
                    // name where possible.
                    return DescribeSid(sid);
                }
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException || exception is IOException || exception is ArgumentException || exception is SystemException)
        {
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Strips quotes, expands environment variables and rejects relative paths. An existing file or
    /// folder is returned as is; otherwise the parent folder is returned if it exists, and empty if
    /// it does not.
    /// </summary>
    private static string ResolveExistingSecurityPath(string executablePath, out bool isDirectory)
    {
        isDirectory = false;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return string.Empty;
        }

        var expanded = Environment.ExpandEnvironmentVariables(executablePath.Trim().Trim('"'));
        if (!Path.IsPathRooted(expanded))
        {
            return string.Empty;
        }

        if (File.Exists(expanded) || Directory.Exists(expanded))
        {
            isDirectory = Directory.Exists(expanded);
            return expanded;
        }

        var directory = Path.GetDirectoryName(expanded);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return string.Empty;
        }

        isDirectory = true;
        return directory;
    }

    /// <summary>
    /// On a file, Delete, CreateFiles (write data) or AppendData is enough. On a directory,
    /// CreateFiles (add a file) or DeleteSubdirectoriesAndFiles counts; AppendData there only adds subdirectories.
    /// </summary>
    private static bool HasMeaningfulWriteRights(FileSystemRights rights, bool isDirectory)
    {
        // FullControl or Modify counts only when every bit of that mask is present; Delete alone
        // is enough for both files and folders.
        if ((rights & FileSystemRights.FullControl) == FileSystemRights.FullControl
            || (rights & FileSystemRights.Modify) == FileSystemRights.Modify)
        {
            return true;
        }

        if ((rights & FileSystemRights.Delete) == FileSystemRights.Delete)
        {
            return true;
        }

        if (isDirectory)
        {
            return (rights & FileSystemRights.CreateFiles) == FileSystemRights.CreateFiles
                || (rights & FileSystemRights.DeleteSubdirectoriesAndFiles) == FileSystemRights.DeleteSubdirectoriesAndFiles;
        }

        return (rights & FileSystemRights.CreateFiles) == FileSystemRights.CreateFiles
            || (rights & FileSystemRights.AppendData) == FileSystemRights.AppendData;
    }

    /// <summary>
    /// Returns the account name in domain\name form, or the raw SID string when translation fails
    /// with IdentityNotMappedException.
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
    /// A quoted command yields the text between the first two quotes; a missing closing quote, or
    /// an empty pair, instead strips quotes from the whole string. An unquoted command is cut after
    /// the first listed extension found, searched in list order rather than by position, so
    /// "C:\tools\run.cmd helper.exe" matches ".exe" first and returns the whole string. Otherwise
    /// the path ends at the first space.
    /// </summary>
    private static string ExtractExecutablePath(string commandLine)
    {
        var expanded = Environment.ExpandEnvironmentVariables((commandLine ?? string.Empty).Trim());
        if (string.IsNullOrWhiteSpace(expanded))
        {
            return string.Empty;
        }

        if (expanded.StartsWith('"'))
        {
            var closingQuote = expanded.IndexOf('"', 1);
            return closingQuote <= 1 ? expanded.Trim('"') : expanded.Substring(1, closingQuote - 1);
        }

        foreach (var extension in new[] { ".exe", ".dll", ".cmd", ".bat", ".ps1", ".vbs", ".js", ".lnk", ".com" })
        {
            var extensionIndex = expanded.IndexOf(extension, StringComparison.OrdinalIgnoreCase);
            if (extensionIndex >= 0)
            {
                return expanded.Substring(0, extensionIndex + extension.Length).Trim();
            }
        }

        var spaceIndex = expanded.IndexOf(' ');
        return spaceIndex <= 0 ? expanded : expanded.Substring(0, spaceIndex);
    }

    /// <summary>
    /// Yields one candidate per space, made from the text before the space plus ".exe", and the
    /// full path last; an empty or unrooted path yields nothing.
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
            var candidate = expanded.Substring(0, spaceIndex) + ".exe";
            if (Path.IsPathRooted(candidate))
            {
                yield return candidate;
            }
        }

        yield return expanded;
    }

    /// <summary>
    /// True only for an unquoted, non-blank command whose extracted path is rooted and contains a
    /// space.
    /// </summary>
    private static bool HasUnquotedExecutablePath(string commandLine)
    {
        var expanded = Environment.ExpandEnvironmentVariables((commandLine ?? string.Empty).Trim());
        var executablePath = ExtractExecutablePath(expanded);
        return !string.IsNullOrWhiteSpace(expanded)
            && !expanded.StartsWith('"')
            && executablePath.Contains(' ')
            && Path.IsPathRooted(executablePath);
    }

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
    /// Returns the first value that is not blank, or empty when there is none.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Looks only under HKEY_LOCAL_MACHINE; a missing key gives false.
    /// </summary>
    private static bool RegistryKeyExists(string subKeyPath)
    {
        using var key = Registry.LocalMachine.OpenSubKey(subKeyPath);
        return key is not null;
    }

    /// <summary>
    /// Returns null when the key or the value is missing.
    /// </summary>
    private static string ReadRegistryString(string subKeyPath, string valueName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(subKeyPath);
        return key?.GetValue(valueName)?.ToString();
    }

    /// <summary>
    /// Matches either the full task path or the bare task name.
    /// </summary>
    private static bool IsFamilySafetyTask(ScheduledTaskInfo task)
    {
        return string.Equals(task.Path, "\\Microsoft\\Windows\\Shell\\FamilySafetyMonitor", StringComparison.OrdinalIgnoreCase)
            || string.Equals(task.Path, "\\Microsoft\\Windows\\Shell\\FamilySafetyRefreshTask", StringComparison.OrdinalIgnoreCase)
            || string.Equals(task.Name, "FamilySafetyMonitor", StringComparison.OrdinalIgnoreCase)
            || string.Equals(task.Name, "FamilySafetyRefreshTask", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always reports this fixed list of file names from the system directory, including those that
    /// are missing.
    /// </summary>
    private static List<FamilySafetySystemFile> GetFamilySafetySystemFiles()
    {
        var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        return new[] { "Wpc.dll", "WpcApi.dll", "WpcDesktopMonSvc.dll", "WpcMon.exe", "WpcRefreshTask.dll", "WpcWebFilter.dll" }
            .Select(fileName => CreateFamilySafetySystemFile(Path.Combine(systemDirectory, fileName), fileName))
            .ToList();
    }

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

        // A blank file version is stored as null, and the write time is recorded with a zero
        // offset as UTC.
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
    /// For each fixed file name, records whether it exists and, when it does, its version and the
    /// OriginalFilename from its version resource; both are null for missing files.
    /// </summary>
    private static List<SystemFileIntegrityInfo> GetAccessibilityBinaries()
    {
        var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        return new[] { "utilman.exe", "osk.exe", "narrator.exe", "magnify.exe", "sethc.exe" }
            .Select(fileName =>
            {
                var filePath = Path.Combine(systemDirectory, fileName);
                var exists = File.Exists(filePath);
                var versionInfo = exists ? FileVersionInfo.GetVersionInfo(filePath) : null;
                return new SystemFileIntegrityInfo
                {
                    Name = fileName,
                    Path = filePath,
                    Exists = exists,
                    Version = versionInfo?.FileVersion,
                    OriginalFilename = versionInfo?.OriginalFilename
                };
            })
            .ToList();
    }

    /// <summary>
    /// Each non-blank value becomes an entry whose Source is "hive\subkey". A missing key adds
    /// nothing, and the default registry view is used.
    /// </summary>
    private static void AppendRunKeyEntries(List<StartupEntryInfo> entries, RegistryHive hive, string subKeyPath)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
        using var key = baseKey.OpenSubKey(subKeyPath);
        if (key is null)
        {
            return;
        }

        foreach (var valueName in key.GetValueNames())
        {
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

    private static bool MatchesUserName(string left, string right)
    {
        static string Normalize(string value)
        {
            var trimmed = (value ?? string.Empty).Trim();
            var separatorIndex = trimmed.LastIndexOf('\\');
            return separatorIndex < 0 ? trimmed : trimmed.Substring(separatorIndex + 1);
        }

        return string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An account counts as built-in if its name is one of the three listed names or its SID is the
    /// well-known account administrator SID. A blank or unparsable SID gives false.
    /// </summary>
    private static bool IsBuiltInAccount(string userName, string sidValue)
    {
        if (string.Equals(userName, "Administrator", StringComparison.OrdinalIgnoreCase)
            || string.Equals(userName, "DefaultAccount", StringComparison.OrdinalIgnoreCase)
            || string.Equals(userName, "WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase))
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
    /// Matches the name "Administrator" or any SID string ending in "-500".
    /// </summary>
    private static bool IsBuiltInAdministratorAccount(string userName, string sidValue)
    {
        return string.Equals(userName, "Administrator", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(sidValue) && sidValue.EndsWith("-500", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A rooted path is only normalized. A relative path is joined to the data root, so a blank
    /// configured path resolves to the data root itself.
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
