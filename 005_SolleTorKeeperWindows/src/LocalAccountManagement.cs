/*
 * Manages local Windows accounts through a machine-scoped PrincipalContext: it creates a
 * passwordless standard user, reads and changes membership of the Administrators group, and finds
 * the built-in administrator. Each public method opens and disposes its own context, so no state
 * carries between calls. The Administrators group is looked up by its well-known SID, not by name.
 * String inputs are trimmed and rejected when blank before any lookup.
 */
using System.DirectoryServices.AccountManagement;

namespace SolleTor.Keeper.Windows;

public sealed record LocalAccountInfo(string UserName, string Sid);

public sealed class WindowsLocalAccountService
{
    /// <summary>
    /// Well-known SID of the built-in Administrators group.
    /// </summary>
    private const string AdministratorsGroupSid = "S-1-5-32-544";

    public LocalAccountInfo CreatePasswordlessStandardAccount(string userName)
    {
        var normalizedUserName = NormalizeRequired(userName);
        using var context = new PrincipalContext(ContextType.Machine);
        // If an account with this name already exists, it is returned unchanged; its password and
        // flags are not touched.
        using var existing = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, normalizedUserName);
        if (existing is not null)
            return new LocalAccountInfo(existing.SamAccountName ?? normalizedUserName,
                existing.Sid?.Value ?? string.Empty);

        using var user = new UserPrincipal(context)
        {
            SamAccountName = normalizedUserName,
            Name = normalizedUserName,
            DisplayName = normalizedUserName,
            PasswordNotRequired = true,
            PasswordNeverExpires = true,
            Enabled = true
        };
        // The empty password is set before Save, so the account is stored with it.
        user.SetPassword(string.Empty);
        user.Save();
        // The Sid is read after Save because a new principal only has one once it is stored. If no
        // SID is available, it falls back to an empty string.
        return new LocalAccountInfo(user.SamAccountName ?? normalizedUserName, user.Sid?.Value ?? string.Empty);
    }

    public IReadOnlyList<LocalAccountInfo> GetAdministratorsMembers()
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var group = FindAdministratorsGroup(context);
        var members = new List<LocalAccountInfo>();
        // Each member is disposed after reading. Only UserPrincipal members are kept, so groups
        // and other principal kinds are skipped.
        foreach (var principal in group.GetMembers())
            using (principal)
            {
                if (principal is UserPrincipal user)
                    members.Add(new LocalAccountInfo(user.SamAccountName ?? user.Name ?? string.Empty,
                        user.Sid?.Value ?? string.Empty));
            }

        return members;
    }

    public bool IsMemberOfAdministrators(string sid)
    {
        var target = NormalizeRequired(sid);
        // Re-reads the full membership on every call. SIDs are compared ordinally, ignoring case.
        return GetAdministratorsMembers()
            .Any(member => string.Equals(member.Sid, target, StringComparison.OrdinalIgnoreCase));
    }

    public void AddToAdministrators(string sid)
    {
        var normalizedSid = NormalizeRequired(sid);
        using var context = new PrincipalContext(ContextType.Machine);
        using var group = FindAdministratorsGroup(context);
        // The account lookup runs before the membership check, so an unknown SID throws even when
        // nothing would change.
        using var user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, normalizedSid)
                         ?? throw new InvalidOperationException(
                             $"No local account with SID '{normalizedSid}' exists.");
        // Returns early when the SID is already a member, so repeated calls are no-ops.
        if (group.Members.Contains(context, IdentityType.Sid, normalizedSid))
            return;

        group.Members.Add(user);
        group.Save();
    }

    public void RemoveFromAdministrators(string sid)
    {
        var normalizedSid = NormalizeRequired(sid);
        using var context = new PrincipalContext(ContextType.Machine);
        using var group = FindAdministratorsGroup(context);
        // Does nothing when the SID is not a member or does not resolve to a local user.
        if (!group.Members.Contains(context, IdentityType.Sid, normalizedSid))
            return;

        using var user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, normalizedSid);
        if (user is null)
            return;

        group.Members.Remove(user);
        group.Save();
    }

    public LocalAccountInfo? FindBuiltInAdministrator()
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var query = new UserPrincipal(context);
        using var searcher = new PrincipalSearcher(query);
        foreach (var principal in searcher.FindAll())
            using (principal)
            {
                // Returns the first local user whose SID ends in relative ID 500, for example
                // "...-500".
                if (principal is UserPrincipal user &&
                    user.Sid is not null &&
                    user.Sid.Value.EndsWith("-500", StringComparison.Ordinal))
                    return new LocalAccountInfo(user.SamAccountName ?? string.Empty, user.Sid.Value);
            }

        return null;
    }

    private static GroupPrincipal FindAdministratorsGroup(PrincipalContext context)
    {
        return GroupPrincipal.FindByIdentity(context, IdentityType.Sid, AdministratorsGroupSid)
               ?? throw new InvalidOperationException("The local Administrators group could not be found.");
    }

    private static string NormalizeRequired(string? value)
    {
        // null, "" and "   " all throw; "  bob " becomes "bob".
        var normalized = value?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(normalized))
            return normalized;

        throw new ArgumentException("A non-empty value is required.", nameof(value));
    }
}
