/*
 * Abstracts local account operations: creating a passwordless standard account, listing and
 * checking Administrators group membership by SID, adding or removing members by SID, and locating
 * the built-in administrator.
 */
using System.DirectoryServices.AccountManagement;
using System.Management;
using System.Runtime.CompilerServices;

namespace SolleTor.Keeper.Windows;

internal interface ILocalAccountService
{
    LocalAccountInfo CreatePasswordlessStandardAccount(string userName);

    IReadOnlyList<LocalAccountInfo> GetAdministratorsMembers();

    bool IsMemberOfAdministrators(string sid);

    void AddToAdministrators(string sid);

    void RemoveFromAdministrators(string sid);

    LocalAccountInfo FindBuiltInAdministrator();
}
