using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace SolleTor.Keeper.DeviceIdentity;

/// <summary>
/// Keeps the protected remote-device key path writable only by SYSTEM and
/// local Administrators — standard users and other service accounts
/// cannot overwrite the device credential.
/// </summary>
public static class DeviceCredentialKeySecurity
{
    private const string RegistryKeyPath = @"SOFTWARE\SolleTor\KeeperRS";

    /// <summary>Apply the protected ACL to the credential key. Requires local Administrator (or SYSTEM).</summary>
    public static void EnsureProtected()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.CreateSubKey(RegistryKeyPath, writable: true)
            ?? throw new System.InvalidOperationException("Could not open or create HKLM\\SOFTWARE\\SolleTor\\KeeperRS to protect the device credential.");

        var acl = key.GetAccessControl();
        // Protection is set first so inherited entries stop applying and are not copied down as
        // explicit ones.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // The rule list is snapshotted with ToArray because removals change the collection being
        // walked.
        foreach (RegistryAccessRule rule in acl.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)).OfType<RegistryAccessRule>().ToArray())
        {
            // Every existing allow or deny is cleared, so only the two grants added below remain
            // on the key.
            acl.RemoveAccessRuleAll(rule);
        }

        foreach (var identity in AllowedIdentities())
        {
            // ContainerInherit carries the grant to subkeys created later under this key.
            acl.AddAccessRule(new RegistryAccessRule(
                identity,
                RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        // Nothing changes on the key until this write; if it throws, the earlier ACL stays in
        // place.
        key.SetAccessControl(acl);
    }

    /// <summary>
    /// Best-effort version of <see cref="EnsureProtected"/> for callers that
    /// must not fail the whole operation just because ACL hardening could not
    /// be applied.
    /// </summary>
    public static bool TryEnsureProtected()
    {
        // Only access, security and I/O failures become false; any other exception still reaches
        // the caller.
        try
        {
            EnsureProtected();
            return true;
        }
        catch (System.Exception ex) when (ex is System.UnauthorizedAccessException
            or System.InvalidOperationException
            or System.Security.SecurityException
            or System.IO.IOException)
        {
            return false;
        }
    }

    private static IEnumerable<IdentityReference> AllowedIdentities()
    {
        yield return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        yield return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    }
}
