/*
 * Persists the setup handoff lease as values under one machine-wide registry key, and signals a
 * named event so a waiting process can reload its configuration. Read rebuilds a lease from those
 * values, WriteHandoff and WriteSetupPause store them, and Clear deletes the key, which the lease
 * rules treat as no lease at all. Every method returns early off Windows, and each public method
 * except WriteHandoff swallows errors, so failures surface as null or a silent no-op.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

public sealed class WindowsSetupHandoffRegistryStore : IKeeperSetupHandoffRegistryStore
{
    public static WindowsSetupHandoffRegistryStore Default { get; } = new();

    private const string ParentSidValueName = "ParentSid";
    private const string ParentUserNameValueName = "ParentUserName";
    private const string KidSidValueName = "KidSid";
    private const string KidUserNameValueName = "KidUserName";
    private const string CreatedParentAccountValueName = "CreatedParentAccount";
    private const string SetParentPasswordValueName = "SetParentPassword";
    private const string CreatedAtUtcValueName = "CreatedAtUtc";
    private const string ExpiresAtUtcValueName = "ExpiresAtUtc";

    /// <summary>
    /// Returns null when the key is missing or reading fails, an empty-flagged lease when the key
    /// exists with no values, and otherwise a lease marked as having values.
    /// </summary>
    public KeeperSetupHandoffLease? Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeeperSetupHandoffRegistryStore.RegistryKeyPath, writable: false);
            if (key is null)
            {
                return null;
            }

            if (key.GetValueNames().Length == 0)
            {
                return new KeeperSetupHandoffLease(null, null, false);
            }

            // A missing or unparsable expiry yields null, which IsActiveAt treats as inactive and
            // IsStaleAt as stale.
            var expiresAt = ParseDateTimeOffset(key.GetValue(ExpiresAtUtcValueName)?.ToString());
            var parentSid = key.GetValue(ParentSidValueName)?.ToString()?.Trim() ?? string.Empty;
            var parentUserName = key.GetValue(ParentUserNameValueName)?.ToString()?.Trim() ?? string.Empty;
            var kidSid = key.GetValue(KidSidValueName)?.ToString()?.Trim() ?? string.Empty;
            var kidUserName = key.GetValue(KidUserNameValueName)?.ToString()?.Trim() ?? string.Empty;

            KeeperParentHandoffState? handoff = null;
            // Both SIDs are needed to build a handoff; a key holding only an expiry, as
            // WriteSetupPause leaves it, gives a lease with no handoff that still counts as active
            // until it expires.
            if (!string.IsNullOrWhiteSpace(parentSid) && !string.IsNullOrWhiteSpace(kidSid))
            {
                // A missing creation time falls back to the current time, and CompletedAtUtc is
                // set to null because no completion value is stored.
                handoff = new KeeperParentHandoffState
                {
                    ParentSid = parentSid,
                    ParentUserName = parentUserName,
                    KidSid = kidSid,
                    KidUserName = kidUserName,
                    CreatedParentAccount = ReadDwordBool(key, CreatedParentAccountValueName),
                    SetParentPassword = ReadDwordBool(key, SetParentPasswordValueName),
                    CreatedAtUtc = ParseDateTimeOffset(key.GetValue(CreatedAtUtcValueName)?.ToString()) ?? DateTimeOffset.UtcNow,
                    CompletedAtUtc = null,
                };
            }

            return new KeeperSetupHandoffLease(handoff, expiresAt, HasAnyValues: true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes all eight values in one pass; registry errors here propagate to the caller instead of
    /// being swallowed.
    /// </summary>
    public void WriteHandoff(KeeperParentHandoffState handoff, DateTimeOffset expiresAtUtc)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var key = Registry.LocalMachine.CreateSubKey(KeeperSetupHandoffRegistryStore.RegistryKeyPath, writable: true)!;
        key.SetValue(ParentSidValueName, handoff.ParentSid.Trim(), RegistryValueKind.String);
        key.SetValue(ParentUserNameValueName, handoff.ParentUserName.Trim(), RegistryValueKind.String);
        key.SetValue(KidSidValueName, handoff.KidSid.Trim(), RegistryValueKind.String);
        key.SetValue(KidUserNameValueName, handoff.KidUserName.Trim(), RegistryValueKind.String);
        key.SetValue(CreatedParentAccountValueName, handoff.CreatedParentAccount ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue(SetParentPasswordValueName, handoff.SetParentPassword ? 1 : 0, RegistryValueKind.DWord);
        // Times are stored as UTC round-trip strings so ParseDateTimeOffset, using RoundtripKind,
        // reads back the same instant whatever the machine culture.
        key.SetValue(CreatedAtUtcValueName, handoff.CreatedAtUtc.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
        key.SetValue(ExpiresAtUtcValueName, expiresAtUtc.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
    }

    /// <summary>
    /// Updates only the expiry and leaves any stored handoff values untouched, so it can extend an
    /// existing handoff or create an expiry-only lease.
    /// </summary>
    public void WriteSetupPause(DateTimeOffset expiresAtUtc)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(KeeperSetupHandoffRegistryStore.RegistryKeyPath, writable: true)!;
            key.SetValue(ExpiresAtUtcValueName, expiresAtUtc.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
        }
        catch
        {
        }
    }

    public void Clear()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // Removes the whole key so a later Read returns null; a key that is already gone is
            // not an error.
            Registry.LocalMachine.DeleteSubKeyTree(KeeperSetupHandoffRegistryStore.RegistryKeyPath, throwOnMissingSubKey: false);
        }
        catch
        {
        }
    }

    public void SignalRsReload()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // Only signals an event that another process already created; if none exists the call
            // does nothing.
            if (EventWaitHandle.TryOpenExisting(KeeperSetupHandoffRegistryStore.RsConfigReloadEventName, out var evt))
            {
                using (evt)
                {
                    evt.Set();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the named event with access limited to LocalSystem and Administrators, the Global
    /// prefix placing it in the namespace shared by all sessions. If it already exists it is opened
    /// instead; the caller owns and disposes the returned handle, and null means creation failed.
    /// </summary>
    public static EventWaitHandle? CreateRsConfigReloadEvent()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(system, EventWaitHandleRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new EventWaitHandleAccessRule(admins, EventWaitHandleRights.FullControl, AccessControlType.Allow));
            // Auto-reset and initially unsignaled: each Set releases one waiter and then resets,
            // so one reload request wakes one wait.
            return EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, KeeperSetupHandoffRegistryStore.RsConfigReloadEventName, out _, security);
        }
        catch
        {
            return null;
        }
    }

    private static bool ReadDwordBool(RegistryKey key, string valueName)
    {
        var raw = key.GetValue(valueName);
        // DWORD values come back as int; a missing value or any other type, such as a string,
        // reads as false.
        return raw is int i && i != 0;
    }

    private static DateTimeOffset? ParseDateTimeOffset(string? raw)
    {
        return string.IsNullOrWhiteSpace(raw)
            || !DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? null
            : parsed;
    }
}
