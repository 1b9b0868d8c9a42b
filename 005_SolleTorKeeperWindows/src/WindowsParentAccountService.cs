using System.DirectoryServices.AccountManagement;
using Microsoft.Win32;

namespace SolleTor.Keeper.Windows;

/// <summary>An enabled administrator account on this PC; LastLogonUtc is null when it never signed in.</summary>
public sealed record AdminAccountSummary(string UserName, string Sid, DateTimeOffset? LastLogonUtc);

/// <summary>
/// The local accounts a parent can use, read and changed through the local security accounts
/// manager (System.DirectoryServices.AccountManagement). Administrators membership goes through
/// <see cref="WindowsLocalAccountService"/>.
/// </summary>
public sealed class WindowsParentAccountService : IWindowsParentAccountService
{
    /// <summary>Windows' cache of accounts signed in with a Microsoft or work/school (Entra) identity.</summary>
    private const string OnlineIdentityLogonCachePath = @"SOFTWARE\Microsoft\IdentityStore\LogonCache";

    private readonly WindowsLocalAccountService _localAccounts = new();

    public IReadOnlyList<AdminAccountSummary> GetEnabledAdministrators()
    {
        var adminSids = AdministratorSids();
        return ReadLocalUsers(user => user.Enabled != false && adminSids.Contains(user.Sid.Value)
            ? new AdminAccountSummary(user.SamAccountName, user.Sid.Value, ToUtc(user.LastLogon))
            : null);
    }

    public IReadOnlyList<ExistingAccountCandidate> GetAllAccountCandidates()
    {
        var adminSids = AdministratorSids();
        return ReadLocalUsers(user =>
        {
            var enabled = user.Enabled != false;
            var isOnline = IsOnlineIdentity(user.Sid.Value);
            return new ExistingAccountCandidate(
                user.SamAccountName,
                user.Sid.Value,
                adminSids.Contains(user.Sid.Value),
                isOnline,
                // An empty password can be tried only on an enabled local account.
                enabled && !isOnline && user.Context.ValidateCredentials(user.SamAccountName, string.Empty),
                enabled,
                KeeperParentHandoffLogic.IsBuiltInOrServiceAccount(user.SamAccountName, user.Sid.Value));
        });
    }

    public LocalAccountInfo CreateParentAdministratorAccount(string userName, string password)
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var user = new UserPrincipal(context, userName.Trim(), password, true)
        {
            DisplayName = userName.Trim(),
            PasswordNeverExpires = true,
        };
        user.Save();
        // The SID exists only once the account is saved.
        var account = new LocalAccountInfo(user.SamAccountName, user.Sid.Value);
        _localAccounts.AddToAdministrators(account.Sid);
        return account;
    }

    /// <summary>
    /// Enables the account, sets <paramref name="newPassword"/> when one is given (a local account
    /// with a blank password needs one) and makes it an administrator.
    /// </summary>
    public LocalAccountInfo EnsureParentAccountReady(ExistingAccountCandidate candidate, string newPassword)
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, candidate.Sid)
            ?? throw new InvalidOperationException($"No local account with SID '{candidate.Sid}' exists.");
        if (!string.IsNullOrEmpty(newPassword))
        {
            user.SetPassword(newPassword);
        }

        if (user.Enabled == false)
        {
            user.Enabled = true;
        }

        user.Save();
        _localAccounts.AddToAdministrators(candidate.Sid);
        return new LocalAccountInfo(user.SamAccountName, candidate.Sid);
    }

    private HashSet<string> AdministratorSids()
        => _localAccounts.GetAdministratorsMembers().Select(member => member.Sid).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static List<T> ReadLocalUsers<T>(Func<UserPrincipal, T?> select)
        where T : class
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var filter = new UserPrincipal(context);
        using var searcher = new PrincipalSearcher(filter);
        var results = new List<T>();
        foreach (var principal in searcher.FindAll())
        {
            using (principal)
            {
                if (principal is UserPrincipal { Sid: not null, SamAccountName: not null } user && select(user) is { } item)
                {
                    results.Add(item);
                }
            }
        }

        return results;
    }

    /// <summary>True when a Microsoft or Entra identity provider has cached a sign-in for the SID.</summary>
    private static bool IsOnlineIdentity(string sid)
    {
        using var logonCache = Registry.LocalMachine.OpenSubKey(OnlineIdentityLogonCachePath);
        return logonCache?.GetSubKeyNames().Any(provider =>
        {
            using var entry = logonCache.OpenSubKey($@"{provider}\Sid2Name\{sid}");
            return entry is not null;
        }) == true;
    }

    /// <summary>The account manager reports local times without a kind.</summary>
    private static DateTimeOffset? ToUtc(DateTime? value)
        => value is { } local ? new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUniversalTime() : null;
}
