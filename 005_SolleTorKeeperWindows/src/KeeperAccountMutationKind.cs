/*
 * Names four account changes: creation, administrator add or removal, built-in administrator
 * disabling.
 */
namespace SolleTor.Keeper.Windows;

public enum KeeperAccountMutationKind
{
    CreatedAccount,
    AddedToAdministrators,
    RemovedFromAdministrators,
    DisabledBuiltInAdministrator
}
