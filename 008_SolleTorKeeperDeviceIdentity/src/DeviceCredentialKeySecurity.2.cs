/*
 * Locks down the registry key under HKLM that holds the device credential so that only LocalSystem
 * and the built-in Administrators group have rules on it. EnsureProtected opens or creates the key
 * in the 64-bit view and turns off inheritance. It strips every existing access rule, adds one
 * full-control allow rule for each identity from AllowedIdentities, and writes the descriptor
 * back. TryEnsureProtected wraps it and turns the expected access, I/O and creation failures into
 * a false result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace SolleTor.Keeper.DeviceIdentity;

public static class DeviceCredentialKeySecurity
{
    private const string RegistryKeyPath = @"SOFTWARE\SolleTor\KeeperRS";

    public static void EnsureProtected()
    {
        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = localMachine.CreateSubKey(RegistryKeyPath, writable: true)
            ?? throw new InvalidOperationException(@"Could not open or create HKLM\SOFTWARE\SolleTor\KeeperRS to protect the device credential.");

        var accessControl = key.GetAccessControl();
        // Blocking inheritance without preserving it drops the inherited entries, so after the
        // loops below the key holds only the rules added here.
        accessControl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        // ToArray takes a snapshot so that removing rules inside the loop does not alter the
        // collection being enumerated.
        foreach (RegistryAccessRule rule in accessControl.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)).OfType<RegistryAccessRule>().ToArray())
        {
            accessControl.RemoveAccessRuleAll(rule);
        }

        foreach (IdentityReference allowedIdentity in AllowedIdentities())
        {
            // ContainerInherit makes subkeys created later under this key inherit the same allow
            // rules.
            accessControl.AddAccessRule(new RegistryAccessRule(
                allowedIdentity,
                RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        // Nothing changes on the key until this call, so a failure in the steps above leaves the
        // old permissions in place.
        key.SetAccessControl(accessControl);
    }

    public static bool TryEnsureProtected()
    {
        try
        {
            EnsureProtected();
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
            or InvalidOperationException
            or System.Security.SecurityException
            or IOException)
        {
            // Exceptions of any other type still propagate to the caller.
            return false;
        }
    }

    private static IEnumerable<IdentityReference> AllowedIdentities()
    {
        // Service context.
        yield return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        // Elevated administrators.
        yield return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    }
}
