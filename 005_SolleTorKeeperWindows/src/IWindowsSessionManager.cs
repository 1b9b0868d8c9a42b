/*
 * Signs out the current user, or the sessions of one SID.
 */
using System.Management;
using System.Runtime.CompilerServices;

namespace SolleTor.Keeper.Windows;

public interface IWindowsSessionManager
{
    bool SignOutCurrentUser();

    int SignOutUserSessions(string userSid);
}
