/*
 * Manages local machine accounts through System.DirectoryServices.AccountManagement: creating a
 * passwordless standard account, reading and changing membership of the local Administrators
 * group, and finding the built-in Administrator. Each public method opens its own machine
 * PrincipalContext and disposes it along with the principals it looks up, so the methods share no
 * state and need no call order. Name and SID arguments are trimmed and must not be blank, and SIDs
 * are compared case-insensitively.
 */
using System.DirectoryServices.AccountManagement;

namespace SolleTor.Keeper.Windows;

public sealed record LocalAccountInfo(string UserName, string Sid);

public sealed class WindowsLocalAccountService : ILocalAccountService
{
    private const string AdministratorsGroupSid = "S-1-5-32-544";

    /// <summary>
    /// When an account with this SAM name already exists, it is returned as it is, with its
    /// password, flags and group membership left unchanged; only a missing account is created,
    /// enabled and with no password.
    /// </summary>
    public LocalAccountInfo CreatePasswordlessStandardAccount(string userName)
    {
        var normalized = NormalizeRequired(userName);
        using var context = new PrincipalContext(ContextType.Machine);
        using (var existing = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, normalized))
        {
            if (existing is not null)
            {
                return new LocalAccountInfo(existing.SamAccountName ?? normalized, existing.Sid?.Value ?? string.Empty);
            }
        }

        using var user = new UserPrincipal(context)
        {
            SamAccountName = normalized,
            Name = normalized,
            DisplayName = normalized,
            PasswordNotRequired = true,
            PasswordNeverExpires = true,
            Enabled = true
        };

        // The password is set to empty before Save, in line with PasswordNotRequired, and the SID
        // is read from the principal only after Save has stored the account.
        user.SetPassword(string.Empty);
        user.Save();
        return new LocalAccountInfo(user.SamAccountName ?? normalized, user.Sid?.Value ?? string.Empty);
    }

    public IReadOnlyList<LocalAccountInfo> GetAdministratorsMembers()
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var group = FindAdministratorsGroup(context);
        var members = new List<LocalAccountInfo>();
        // Only user principals are collected, so groups nested in Administrators and other
        // principal types are skipped; the name falls back from SamAccountName to Name to empty.
        foreach (var member in group.GetMembers())
        {
            using (member)
            {
                if (member is UserPrincipal user)
                {
                    members.Add(new LocalAccountInfo(
                        user.SamAccountName ?? user.Name ?? string.Empty,
                        user.Sid?.Value ?? string.Empty));
                }
            }
        }

        return members;
    }

    /// <summary>
    /// Builds on GetAdministratorsMembers, so only direct user members count; an account that holds
    /// admin rights only through a nested group gives false.
    /// </summary>
    public bool IsMemberOfAdministrators(string sid)
    {
        var target = NormalizeRequired(sid);
        return GetAdministratorsMembers()
            .Any(member => string.Equals(member.Sid, target, StringComparison.OrdinalIgnoreCase));
    }

    public void AddToAdministrators(string sid)
    {
        var normalized = NormalizeRequired(sid);
        using var context = new PrincipalContext(ContextType.Machine);
        using var group = FindAdministratorsGroup(context);
        using var user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, normalized)
            ?? throw new InvalidOperationException($"No local account with SID '{normalized}' exists.");
        // An already present member makes the call a no-op, so repeating it is harmless; an
        // unknown SID has already thrown above.
        if (group.Members.Contains(context, IdentityType.Sid, normalized))
        {
            return;
        }

        group.Members.Add(user);
        group.Save();
    }

    public void RemoveFromAdministrators(string sid)
    {
        var normalized = NormalizeRequired(sid);
        using var context = new PrincipalContext(ContextType.Machine);
        using var group = FindAdministratorsGroup(context);
        // A SID that is not a member, or that matches no local user, returns silently instead of
        // throwing.
        if (!group.Members.Contains(context, IdentityType.Sid, normalized))
        {
            return;
        }

        using var account = UserPrincipal.FindByIdentity(context, IdentityType.Sid, normalized);
        if (account is null)
        {
            return;
        }

        // Refuse to strip the last other enabled administrator.
        var hasOtherAdmin = false;
        // Looks for any other user member that is not the target and not accepted by
        // KeeperAdminAllowlist.IsBuiltInAdministrator. Enabled is nullable, so an unknown state
        // counts as enabled. Example: a group holding only the target and the built-in
        // Administrator leaves hasOtherAdmin false, and the call throws.
        foreach (var member in group.Members)
        {
            using (member)
            {
                if (member is not UserPrincipal user || user.Sid is null)
                {
                    continue;
                }

                var memberSid = user.Sid.Value;
                if (string.Equals(memberSid, normalized, StringComparison.OrdinalIgnoreCase) ||
                    KeeperAdminAllowlist.IsBuiltInAdministrator(memberSid))
                {
                    continue;
                }

                if (user.Enabled != false)
                {
                    hasOtherAdmin = true;
                    break;
                }
            }
        }

        if (!hasOtherAdmin)
        {
            throw new InvalidOperationException(
                $"Cannot remove '{account.SamAccountName ?? normalized}' from Administrators " +
                "because no other enabled administrator account exists on this PC.");
        }

        group.Members.Remove(account);
        group.Save();
    }

    public LocalAccountInfo? FindBuiltInAdministrator()
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var filter = new UserPrincipal(context);
        using var search = new PrincipalSearcher(filter);
        // An empty UserPrincipal filter matches every local user; the first one whose SID ends in
        // -500 is returned, or null when none does.
        foreach (var found in search.FindAll())
        {
            using (found)
            {
                if (found is UserPrincipal user)
                {
                    // SID relative identifier 500 is the built-in Administrator even when renamed.
                    if (user.Sid is not null && user.Sid.Value.EndsWith("-500", StringComparison.Ordinal))
                    {
                        return new LocalAccountInfo(user.SamAccountName ?? string.Empty, user.Sid.Value);
                    }
                }
            }
        }

        return null;
    }

    private static GroupPrincipal FindAdministratorsGroup(PrincipalContext context)
        => GroupPrincipal.FindByIdentity(context, IdentityType.Sid, AdministratorsGroupSid)
           ?? throw new InvalidOperationException("The local Administrators group could not be found.");

    /// <summary>
    /// Example: "  bob " becomes "bob", while null or "   " throws ArgumentException.
    /// </summary>
    private static string NormalizeRequired(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(normalized)
            ? throw new ArgumentException("A non-empty value is required.", nameof(value))
            : normalized;
    }
}
