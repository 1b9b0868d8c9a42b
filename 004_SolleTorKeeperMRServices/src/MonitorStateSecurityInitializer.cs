/*
 * Prepares the monitor's on-disk state at startup. It resolves the state file paths, creates the
 * data root and two log folders, seeds a missing policy file and, on Windows, resets ACLs. Only
 * paths under the data root are hardened; paths outside it get a warning instead. The ACL pass
 * replaces every existing rule with full control for SYSTEM, Administrators and the service SID.
 * Inside the two log folders it adds a limited Users rule. EnsureProtectedState is the only entry
 * point, and it sets the log-folder fields that the ACL helpers read.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

public sealed class MonitorStateSecurityInitializer
{
    /// <summary>
    /// Used as the account name under NT SERVICE when resolving the service's SID for the ACL.
    /// </summary>
    private const string ServiceName = "SolleTor.Keeper.MR";
    private readonly MonitoringOptions _options;
    private readonly ILogger<MonitorStateSecurityInitializer> _logger;

    /// <summary>
    /// Both fields stay empty until EnsureProtectedState sets them; while empty,
    /// IsChildWritableLogPath matches nothing, so no Users rule is added.
    /// </summary>
    private string _emTransactionLogDirPath = string.Empty;
    private string _webGuardTransactionLogDirPath = string.Empty;

    public MonitorStateSecurityInitializer(
        IOptions<MonitoringOptions> options,
        ILogger<MonitorStateSecurityInitializer> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public void EnsureProtectedState()
    {
        var dataRootPath = MonitoringPathResolver.ResolveDataRootPath(_options);
        var policyFilePath = MonitoringPathResolver.ResolveFilePath(_options, _options.PolicyFilePath);
        var protectedPaths = new[]
        {
            policyFilePath,
            MonitoringPathResolver.ResolveFilePath(_options, _options.UsageFilePath),
            MonitoringPathResolver.ResolveFilePath(_options, _options.CoreSnapshotFilePath),
            MonitoringPathResolver.ResolveFilePath(_options, _options.PathPermissionRequestLogPath),
            MonitoringPathResolver.ResolveFilePath(_options, _options.DiagnosticsFilePath),
            MonitoringPathResolver.ResolveFilePath(_options, _options.RemoteSyncCredentialFilePath)
        };

        // Holds at most one entry, the data root. It is present when at least one state path lies
        // inside the root; otherwise it is empty, which skips root creation and the ACL pass.
        var protectedRootPaths = protectedPaths
            .Where(path => IsPathWithinRoot(path, dataRootPath))
            .Select(_ => dataRootPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Checked before any directory is created or any ACL is touched, so an under-privileged
        // start throws before changing anything. Off Windows no check is made.
        if (OperatingSystem.IsWindows() && protectedRootPaths.Length > 0 && !IsRunningWithProtectedStatePrivileges())
        {
            throw new InvalidOperationException(
                $"Monitor state root '{dataRootPath}' requires administrative or LocalSystem rights so the service can verify and reset ACLs on startup.");
        }

        if (OperatingSystem.IsWindows())
        {
            DeviceCredentialKeySecurity.EnsureProtected();
            _logger.LogInformation("Verified and reapplied the protected ACL on the device-credential registry key.");
        }

        // Paths outside the root are only reported; this class never changes their permissions.
        foreach (var protectedPath in protectedPaths.Where(path => !IsPathWithinRoot(path, dataRootPath)))
        {
            _logger.LogWarning(
                "Configured monitor state path {Path} is outside the protected data root {DataRootPath}; ACL hardening is skipped for that override.",
                protectedPath,
                dataRootPath);
        }

        foreach (var protectedRootPath in protectedRootPaths)
        {
            Directory.CreateDirectory(protectedRootPath);
        }

        // These paths must be set before ApplySecureAclRecursively runs, because
        // IsInChildWritableLogDirectory reads them to decide which folders get the extra Users rule.
        _emTransactionLogDirPath = Path.GetFullPath(Path.Combine(dataRootPath, "logs", "em"));
        _webGuardTransactionLogDirPath = Path.GetFullPath(Path.Combine(dataRootPath, "logs", "webguard"));
        foreach (var childWritableLogDir in new[] { _emTransactionLogDirPath, _webGuardTransactionLogDirPath })
        {
            // Creation failures are logged rather than thrown, so startup continues without that
            // folder; the later ACL pass only covers folders that exist.
            try
            {
                Directory.CreateDirectory(childWritableLogDir);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                _logger.LogWarning(
                    ex,
                    "Could not create the child-writable log directory {ChildWritableLogDir}; its writer will fall back to its temp location.",
                    childWritableLogDir);
            }
        }

        // Seeding runs before the ACL pass, so a newly created policy file is covered by the reset
        // below.
        SeedPolicyFileIfMissing(policyFilePath);

        // Off Windows the empty collection expression makes this loop run zero times, leaving file
        // permissions unchanged.
        foreach (var protectedRootPath in OperatingSystem.IsWindows() ? protectedRootPaths : [])
        {
            ApplySecureAclRecursively(protectedRootPath);
            _logger.LogInformation("Verified and reapplied secure ACLs for monitor state root {ProtectedRoot}.", protectedRootPath);
        }
    }

    /// <summary>
    /// Leaves an existing policy file untouched. Otherwise it copies the bundled data/policies.json
    /// from the application folder. If that sample is absent or is the policy file itself, it
    /// writes a default PolicyFileDocument as indented JSON.
    /// </summary>
    private void SeedPolicyFileIfMissing(string policyFilePath)
    {
        if (File.Exists(policyFilePath))
        {
            return;
        }

        var policyDirectoryPath = Path.GetDirectoryName(policyFilePath);
        if (!string.IsNullOrWhiteSpace(policyDirectoryPath))
        {
            Directory.CreateDirectory(policyDirectoryPath);
        }

        var bundledExamplePath = Path.Combine(AppContext.BaseDirectory, "data", "policies.json");
        if (File.Exists(bundledExamplePath) && !string.Equals(
                Path.GetFullPath(bundledExamplePath),
                policyFilePath,
                StringComparison.OrdinalIgnoreCase))
        {
            // With overwrite: false, the copy throws if the file appeared after the existence
            // check, rather than replacing it.
            File.Copy(bundledExamplePath, policyFilePath, overwrite: false);
            _logger.LogInformation("Seeded monitor policy file from bundled sample into {PolicyFilePath}.", policyFilePath);
            return;
        }

        using var stream = File.Create(policyFilePath);
        System.Text.Json.JsonSerializer.Serialize(stream, new PolicyFileDocument(), new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true
        });
        _logger.LogInformation("Created empty monitor policy file at {PolicyFilePath}.", policyFilePath);
    }

    /// <summary>
    /// Resets the root first, then every subdirectory, then every file below it. Each object gets
    /// its own protected rule set rather than relying on inheritance, so items carrying extra rules
    /// are brought back to the same state.
    /// </summary>
    private void ApplySecureAclRecursively(string rootPath)
    {
        if (!Directory.Exists(rootPath))
        {
            Directory.CreateDirectory(rootPath);
        }

        ApplyDirectoryAcl(rootPath);

        // Reparse points (junctions and symbolic links) are neither returned nor entered, so the
        // pass stays inside the data root.
        var enumerationOptions = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        // Because IgnoreInaccessible is false, an unreadable subfolder throws during enumeration
        // instead of being skipped. Any item that fails stops the pass through the helpers'
        // InvalidOperationException.
        foreach (var directoryPath in Directory.EnumerateDirectories(rootPath, "*", enumerationOptions))
        {
            ApplyDirectoryAcl(directoryPath);
        }

        foreach (var filePath in Directory.EnumerateFiles(rootPath, "*", enumerationOptions))
        {
            ApplyFileAcl(filePath);
        }
    }

    /// <summary>
    /// Builds the directory ACL from scratch. It clears all rules, grants each allowed identity
    /// full control inherited by subfolders and files, and adds the Users rule inside the log
    /// folders. Access, mapping and I/O failures are rethrown as InvalidOperationException naming
    /// the path.
    /// </summary>
    private void ApplyDirectoryAcl(string directoryPath)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            var security = directoryInfo.GetAccessControl();
            ResetAccessRules(security);

            foreach (var identity in GetAllowedIdentities())
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    identity,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            // Users get listing, file creation, append, attribute, delete and read-permission
            // rights, inherited downward, but not change-permission or take-ownership.
            if (IsInChildWritableLogDirectory(directoryPath))
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.ListDirectory
                    | FileSystemRights.CreateFiles
                    | FileSystemRights.AppendData
                    | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.ExecuteFile
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.WriteAttributes
                    | FileSystemRights.Delete
                    | FileSystemRights.ReadPermissions
                    | FileSystemRights.Synchronize,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            directoryInfo.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IdentityNotMappedException or IOException)
        {
            throw new InvalidOperationException(
                $"Failed to apply secure ACL to monitor state directory '{directoryPath}'. Start the monitor with administrative rights or use a writable secured data root.",
                ex);
        }
    }

    /// <summary>
    /// Applies the same reset as ApplyDirectoryAcl, but the rules carry no inheritance flags, since
    /// a file has nothing below it to pass them to.
    /// </summary>
    private void ApplyFileAcl(string filePath)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            var security = fileInfo.GetAccessControl();
            ResetAccessRules(security);

            foreach (var identity in GetAllowedIdentities())
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    identity,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            }

            // Uses the same Users rights as for directories, so existing files inside the two log
            // folders stay usable by Users after the reset.
            if (IsInChildWritableLogDirectory(filePath))
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.ListDirectory
                    | FileSystemRights.CreateFiles
                    | FileSystemRights.AppendData
                    | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.ExecuteFile
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.WriteAttributes
                    | FileSystemRights.Delete
                    | FileSystemRights.ReadPermissions
                    | FileSystemRights.Synchronize,
                    AccessControlType.Allow));
            }

            fileInfo.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IdentityNotMappedException or IOException)
        {
            throw new InvalidOperationException(
                $"Failed to apply secure ACL to monitor state file '{filePath}'. Start the monitor with administrative rights or use a writable secured data root.",
                ex);
        }
    }

    /// <summary>
    /// Reads the two fields set in EnsureProtectedState; before they are set, it returns false for
    /// every path.
    /// </summary>
    private bool IsInChildWritableLogDirectory(string path)
    {
        return IsChildWritableLogPath(path, _emTransactionLogDirPath)
               || IsChildWritableLogPath(path, _webGuardTransactionLogDirPath);
    }

    // True when `path` is a child-writable log directory itself or something inside it.
    private bool IsChildWritableLogPath(string path, string logDirPath)
    {
        return !string.IsNullOrEmpty(logDirPath)
               && (string.Equals(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar), logDirPath.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                   || IsPathWithinRoot(path, logDirPath));
    }

    /// <summary>
    /// Yields SYSTEM and Administrators first, then the SID of the NT SERVICE account named
    /// ServiceName when that account resolves. Being an iterator, it repeats the lookup, and any
    /// warning, on every enumeration, which is once per directory or file secured.
    /// </summary>
    private IEnumerable<IdentityReference> GetAllowedIdentities()
    {
        yield return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        yield return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

        var serviceAccount = new NTAccount("NT SERVICE", ServiceName);
        // A yield cannot sit inside a try block that has a catch, so the translated SID is kept in
        // this local and yielded after the try.
        SecurityIdentifier? serviceSid = null;
        try
        {
            serviceSid = (SecurityIdentifier)serviceAccount.Translate(typeof(SecurityIdentifier));
        }
        catch (IdentityNotMappedException)
        {
            _logger.LogWarning(
                "Could not resolve service SID for {ServiceName}; relying on SYSTEM and Administrators ACL entries.",
                ServiceName);
        }

        if (serviceSid is not null)
        {
            yield return serviceSid;
        }
    }

    private static void ResetAccessRules(FileSystemSecurity security)
    {
        // Turns inheritance off and discards inherited rules; the loop below removes the explicit
        // ones, leaving an empty rule list for the caller to fill.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // Rules are copied to an array first because the security object is modified while they
        // are being removed.
        var existingRules = security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .OfType<FileSystemAccessRule>()
            .ToArray();

        foreach (var rule in existingRules)
        {
            security.RemoveAccessRuleAll(rule);
        }
    }

    /// <summary>
    /// True for the LocalSystem account or a member of the Administrators role; any other account
    /// fails the startup check.
    /// </summary>
    private static bool IsRunningWithProtectedStatePrivileges()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true
               || principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Compares full paths without regard to case, after trimming trailing separators, and a path
    /// equal to the root counts as within it. With root C:\data, C:\data\policy.json is inside
    /// because a separator follows the prefix. C:\database begins with the same text but has 'b' at
    /// that position, so it is outside.
    /// </summary>
    private static bool IsPathWithinRoot(string path, string rootPath)
    {
        var normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedRoot = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (normalizedPath.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!normalizedPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return normalizedPath.Length > normalizedRoot.Length
               && (normalizedPath[normalizedRoot.Length] == Path.DirectorySeparatorChar
                   || normalizedPath[normalizedRoot.Length] == Path.AltDirectorySeparatorChar);
    }
}
