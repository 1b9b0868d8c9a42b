/*
 * Declares two data records: an existing local account with its SID and admin, account-type,
 * blank-password, enabled and built-in flags, and a payload naming a target account with a new
 * password.
 */
using System.Text.Json;
using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Windows
{
    public sealed record ExistingAccountCandidate(
        string UserName,
        string Sid,
        bool IsAdministrator,
        bool IsMicrosoftOrEntra,
        bool HasBlankPassword,
        bool IsEnabled = true,
        bool IsBuiltIn = false);


    public sealed record PromoteParentPayload(string TargetSid, string TargetUserName, string NewPassword);
}
