/*
 * Links watched children to usable Windows accounts and turns a policy template into either a
 * policy document or an enrollment list of account SIDs. Both public methods start from
 * ResolveWatchedChildren, which filters the accounts, matches each child by SID and then by user
 * name, and keeps one child per account. BuildPolicyDocument then gives every linked child a
 * binding and a policy entry built from the same template, while BuildEnrollmentProjection returns
 * only the linked SIDs. The mapper holds no state, so its methods can be called in any order.
 */
using System.Linq;
using SolleTor.Keeper.MR.Models;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Maps monitored children into OS-specific policy models and returns the concrete Windows account projection.
/// </summary>
public sealed class SolleTorAccountPolicyMapper : ISolleTorAccountPolicyMapper<PolicyFileDocument>
{
    public PolicyFileDocument BuildPolicyDocument(
        WindowsAccountSnapshot accounts,
        IReadOnlyList<SolleTorHarnessChild> watchedChildren,
        SolleTorHarnessPolicyTemplate template)
    {
        // Resolved once, so the bindings and the child policies come from the same list, in the
        // same order, with one pair per account.
        var linkedChildren = ResolveWatchedChildren(accounts, watchedChildren);

        return new PolicyFileDocument
        {
            DeviceId = template.DeviceId,
            DefaultPolicies = template.DefaultAppPolicies.Select(ToAppPolicy).ToList(),
            ChildBindings = linkedChildren.Select(child => new PolicyChildBindingEntry
            {
                ChildId = child.Child.ChildId,
                UserSid = child.Account.Sid,
                DisplayName = GetDisplayName(child),
            }).ToList(),
            ChildPolicies = linkedChildren.Select(child => new ChildPolicyEntry
            {
                UserSid = child.Account.Sid,
                ScreenTime = new ScreenTimePolicy
                {
                    DeviceDailyLimitMinutes = template.ScreenTime.DeviceDailyLimitMinutes,
                    GlobalDailyLimitMinutes = template.ScreenTime.GlobalDailyLimitMinutes,
                },
                Policies = template.ChildAppPolicies.Select(ToAppPolicy).ToList(),
            }).ToList(),
        };
    }

    public SolleTorEnrollmentAccountProjection BuildEnrollmentProjection(
        WindowsAccountSnapshot accounts,
        IReadOnlyList<SolleTorHarnessChild> watchedChildren)
    {
        var linkedChildren = ResolveWatchedChildren(accounts, watchedChildren);
        return new SolleTorEnrollmentAccountProjection(
            linkedChildren.Select(child => child.Account.Sid).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    private static IReadOnlyList<MappedChild> ResolveWatchedChildren(
        WindowsAccountSnapshot accounts,
        IReadOnlyList<SolleTorHarnessChild> watchedChildren)
    {
        // Only enabled, non-built-in, non-administrator accounts with a SID can be linked; a child
        // whose only matching account is filtered out here is dropped without error.
        var availableAccounts = accounts.Accounts
            .Where(account => account.IsEnabled && !account.IsBuiltIn && !account.IsAdministrator && !string.IsNullOrWhiteSpace(account.Sid))
            .ToArray();

        var linkedChildren = new List<MappedChild>();
        foreach (var child in watchedChildren)
        {
            // A SID match wins over a name match; FirstOrDefault takes the first qualifying
            // account in snapshot order.
            var account = availableAccounts.FirstOrDefault(candidate =>
                candidate.Sid.Equals(child.WindowsSid, StringComparison.OrdinalIgnoreCase));

            if (account is not null)
            {
                linkedChildren.Add(new MappedChild(child, account));
                continue;
            }

            // No SID match: fall back to a case-insensitive match on the Windows user name.
            account = availableAccounts.FirstOrDefault(candidate =>
                candidate.UserName.Equals(child.WindowsUserName, StringComparison.OrdinalIgnoreCase));

            if (account is not null)
            {
                linkedChildren.Add(new MappedChild(child, account));
            }
        }

        // Collapses children that mapped to the same account. The sort puts true (child SID equals
        // account SID) first, so if child A matched S1 by SID and child B reached S1 by user name,
        // A is kept; on equal keys the stable sort keeps the earlier child.
        return linkedChildren
            .GroupBy(mc => mc.Account.Sid, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(mc =>
                string.Equals(mc.Child.WindowsSid, mc.Account.Sid, StringComparison.OrdinalIgnoreCase)).First())
            .ToList();
    }

    private static AppPolicy ToAppPolicy(HarnessAppPolicy policy)
    {
        // Called once per child for child policies, so each child gets its own AppPolicy objects,
        // and ToArray gives each one its own prefix array.
        return new AppPolicy
        {
            App = policy.App,
            DisplayName = policy.DisplayName,
            DailyLimitMinutes = policy.DailyLimitMinutes,
            AllowedPathPrefixes = policy.AllowedPathPrefixes.ToArray(),
        };
    }

    /// <summary>
    /// Falls back from the child's name to the account display name, then to the user name; a blank
    /// or whitespace value counts as missing.
    /// </summary>
    private static string GetDisplayName(MappedChild child)
    {
        if (!string.IsNullOrWhiteSpace(child.Child.DisplayName))
        {
            return child.Child.DisplayName!;
        }

        return string.IsNullOrWhiteSpace(child.Account.DisplayName)
            ? child.Account.UserName
            : child.Account.DisplayName!;
    }

    private sealed record MappedChild(SolleTorHarnessChild Child, WindowsAccount Account);
}
