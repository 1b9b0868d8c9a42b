using System.DirectoryServices.AccountManagement;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Enables or disables a local Windows account, found by its SID in the machine's account
/// database. A SID that names no local account throws, so the caller keeps its record and retries.
/// </summary>
public sealed class WindowsLocalUserManager : IUserAccountManager
{
    public Task SetAccountEnabledAsync(
        string userSid,
        bool isEnabled,
        CancellationToken cancellationToken)
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, userSid)
            ?? throw new InvalidOperationException($"No local account has the SID {userSid}.");
        if (user.Enabled != isEnabled)
        {
            user.Enabled = isEnabled;
            user.Save();
        }

        return Task.CompletedTask;
    }
}
