/*
 * Abstracts parent-account setup: listing enabled administrators and all account candidates, then
 * either creating a new parent administrator or readying an existing candidate with a new
 * password.
 */
using System.DirectoryServices.AccountManagement;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace SolleTor.Keeper.Windows;

public interface IWindowsParentAccountService
{
    IReadOnlyList<AdminAccountSummary> GetEnabledAdministrators();

    IReadOnlyList<ExistingAccountCandidate> GetAllAccountCandidates();

    LocalAccountInfo CreateParentAdministratorAccount(string userName, string password);

    LocalAccountInfo EnsureParentAccountReady(ExistingAccountCandidate candidate, string newPassword);
}
