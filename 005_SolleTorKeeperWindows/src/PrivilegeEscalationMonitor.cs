using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.AccountManagement;
using System.Xml.Linq;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Monitors the Windows Event Log for privilege changes (e.g., adding a keeper account to the Administrators group,
/// or removing a protected account from it), and automatically reverts such unauthorized changes.
/// </summary>
public sealed class PrivilegeEscalationMonitor : IDisposable
{
    private EventLogWatcher? _watcher;
    private readonly string _targetGroupName;
    private readonly HashSet<string> _watchedAccounts;
    private readonly Func<IEnumerable<string>>? _getWatchedAccountsFunc;
    private readonly Func<IEnumerable<string>>? _getProtectedAccountsFunc;

    /// <summary>
    /// Occurs when an unauthorized privilege change is successfully detected and reverted.
    /// </summary>
    public event EventHandler<string>? OnEscalationReverted;

    /// <summary>
    /// Structured completion event for repair lifecycle without message parsing.
    /// </summary>
    public event EventHandler<PrivilegeEscalationRevertedEventArgs>? OnEscalationRevertedDetails;

    /// <summary>
    /// Occurs when the watcher or revert operation encounters an error.
    /// </summary>
    public event EventHandler<Exception>? OnError;

    /// <summary>
    /// Initializes a new instance of the <see cref="PrivilegeEscalationMonitor"/> class.
    /// </summary>
    /// <param name="targetGroupName">The target Windows group to guard (defaults to "Administrators").</param>
    /// <param name="watchedAccounts">The list of SolleTor keeper/child account names or SIDs that should never be elevated to this group.</param>
    /// <param name="getWatchedAccountsFunc">An optional dynamic function to fetch/refresh the watched accounts at evaluation time. If provided, it overrides the watchedAccounts list.</param>
    /// <param name="getProtectedAccountsFunc">An optional dynamic function to fetch/refresh the protected parent accounts that should never be removed from this group.</param>
    public PrivilegeEscalationMonitor(
        string targetGroupName = "Administrators",
        IEnumerable<string>? watchedAccounts = null,
        Func<IEnumerable<string>>? getWatchedAccountsFunc = null,
        Func<IEnumerable<string>>? getProtectedAccountsFunc = null)
    {
        _targetGroupName = targetGroupName;
        // Names and SIDs are matched without regard to case. A null list becomes an empty set,
        // which never triggers a revert unless the watched-accounts delegate supplies entries.
        _watchedAccounts = new HashSet<string>(watchedAccounts ?? [], StringComparer.OrdinalIgnoreCase);
        _getWatchedAccountsFunc = getWatchedAccountsFunc;
        _getProtectedAccountsFunc = getProtectedAccountsFunc;
    }

    /// <summary>
    /// Starts monitoring the Security event log for group membership changes.
    /// </summary>
    public void Start()
    {
        // Start is idempotent, so a second call keeps the running watcher and adds no second
        // handler.
        if (_watcher is not null)
        {
            return;
        }

        try
        {
            // EventID 4732 = A member was added to a security-enabled local group.
            // EventID 4733 = A member was removed from a security-enabled local group.
            var query = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=4732 or EventID=4733)]]");
            // A failure to create or enable the watcher is only reported through OnError. Then
            // _watcher may stay set, and a later Start returns without retrying.
            _watcher = new EventLogWatcher(query);
            _watcher.EventRecordWritten += OnEventRecordWritten;
            _watcher.Enabled = true;
        }
        catch (Exception ex)
        {
            OnError?.Invoke(this, ex);
        }
    }

    /// <summary>
    /// Stops monitoring the Event Log and releases resources.
    /// </summary>
    public void Stop()
    {
        if (_watcher is not null)
        {
            // The handler is detached before disposal so an event arriving during shutdown does
            // not run against a disposed watcher.
            _watcher.Enabled = false;
            _watcher.EventRecordWritten -= OnEventRecordWritten;
            _watcher.Dispose();
            _watcher = null;
        }
    }

    private void OnEventRecordWritten(object? sender, EventRecordWrittenEventArgs e)
    {
        if (e.EventRecord is null)
        {
            return;
        }

        try
        {
            var eventId = e.EventRecord.Id;
            var eventFields = ReadEventFields(e.EventRecord);

            // Check and extract group name (TargetUserName is group name, or TargetAccountName depending on Windows build/language)
            if (!eventFields.TryGetValue("TargetUserName", out var groupNameRaw) &&
                !eventFields.TryGetValue("TargetAccountName", out groupNameRaw))
            {
                return;
            }

            // Only the configured group name is compared, so a localized or renamed Administrators
            // group needs the matching name passed in.
            if (!string.Equals(groupNameRaw, _targetGroupName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            eventFields.TryGetValue("MemberSid", out var memberSid);
            eventFields.TryGetValue("MemberName", out var memberName);

            if (eventId == 4732)
            {
                // A missing SID or name is passed on as empty text, which the lookup and set
                // checks then skip.
                RevertPrivilegeEscalation(memberSid ?? string.Empty, memberName ?? string.Empty);
            }
            else if (eventId == 4733)
            {
                RevertPrivilegeRemoval(memberSid ?? string.Empty, memberName ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            // The handler runs on the watcher's thread, so every exception is routed to OnError
            // instead of escaping there.
            OnError?.Invoke(this, ex);
        }
    }

    internal static bool ShouldRevertPrivilegeEscalation(
        IEnumerable<string> watchedAccounts,
        string? memberSid,
        string memberName)
    {
        var cleanName = memberName;
        if (cleanName.Contains('\\'))
        {
            cleanName = cleanName.Split('\\').Last();
        }

        // A caller's HashSet is used as it is, with its own comparer, so a case-sensitive set
        // passed in makes matching case-sensitive.
        var accountSet = watchedAccounts as HashSet<string> ?? new HashSet<string>(watchedAccounts, StringComparer.OrdinalIgnoreCase);
        // An empty watch list never reverts anything.
        if (accountSet.Count == 0)
        {
            return false;
        }

        return (!string.IsNullOrWhiteSpace(memberSid) && accountSet.Contains(memberSid))
            || (!string.IsNullOrWhiteSpace(cleanName) && accountSet.Contains(cleanName));
    }

    private void RevertPrivilegeEscalation(string memberSid, string memberName)
    {
        var cleanName = memberName;
        if (cleanName.Contains('\\'))
        {
            cleanName = cleanName.Split('\\').Last();
        }

        // When the delegate is set its result replaces the constructor list completely, and it is
        // called on every 4732 event.
        var currentWatchedAccounts = _getWatchedAccountsFunc?.Invoke() ?? _watchedAccounts;
        if (!ShouldRevertPrivilegeEscalation(currentWatchedAccounts, memberSid, cleanName))
        {
            // Not a watched keeper/child account.
            return;
        }

        using var context = new PrincipalContext(ContextType.Machine);
        using var group = GroupPrincipal.FindByIdentity(context, IdentityType.Name, _targetGroupName);
        if (group is null)
        {
            return;
        }

        var memberPrincipal = FindUserPrincipal(context, memberSid, cleanName);

        // The Contains check keeps a repeated or late event from removing the member twice or
        // reporting a change that did not happen.
        if (memberPrincipal is not null && group.Members.Contains(memberPrincipal))
        {
            // Members.Remove only changes the in-memory collection; the change takes effect when
            // Save is called.
            group.Members.Remove(memberPrincipal);

            // Persist the change to the Windows SAM database
            group.Save();

            // The name read back from Windows takes precedence over the one in the event, which
            // may carry a domain prefix or be empty.
            var resolvedName = memberPrincipal.SamAccountName ?? cleanName;
            OnEscalationReverted?.Invoke(
                this,
                $"Successfully reverted unauthorized addition of '{resolvedName}' to '{_targetGroupName}'.");
            OnEscalationRevertedDetails?.Invoke(this, new PrivilegeEscalationRevertedEventArgs
            {
                ActionKind = PrivilegeEscalationRevertedActionKind.ChildAdminRemoved,
                AccountName = resolvedName,
                AccountSid = memberSid,
                GroupName = _targetGroupName
            });
        }
    }

    private void RevertPrivilegeRemoval(string memberSid, string memberName)
    {
        // Without a protected-accounts delegate, removals from the group are never undone.
        if (_getProtectedAccountsFunc is null)
        {
            return;
        }

        var cleanName = memberName;
        if (cleanName.Contains('\\'))
        {
            cleanName = cleanName.Split('\\').Last();
        }

        var protectedAccounts = _getProtectedAccountsFunc();
        var accountSet = protectedAccounts as HashSet<string> ?? new HashSet<string>(protectedAccounts, StringComparer.OrdinalIgnoreCase);

        // An empty SID or name can still match if the protected set holds an empty entry.
        if (accountSet.Count == 0 ||
            (!accountSet.Contains(memberSid) && !accountSet.Contains(cleanName)))
        {
            // Not a protected parent account removal
            return;
        }

        using var context = new PrincipalContext(ContextType.Machine);
        using var group = GroupPrincipal.FindByIdentity(context, IdentityType.Name, _targetGroupName);
        if (group is null)
        {
            return;
        }

        var memberPrincipal = FindUserPrincipal(context, memberSid, cleanName);

        // A member already back in the group is left as it is, so repeated 4733 events re-add the
        // account at most once.
        if (memberPrincipal is not null && !group.Members.Contains(memberPrincipal))
        {
            // Re-add the parent account to maintain administrative access
            group.Members.Add(memberPrincipal);
            group.Save();

            var resolvedName = memberPrincipal.SamAccountName ?? cleanName;
            OnEscalationReverted?.Invoke(this, $"Successfully reverted unauthorized removal of protected account '{resolvedName}' from '{_targetGroupName}'.");
            OnEscalationRevertedDetails?.Invoke(this, new PrivilegeEscalationRevertedEventArgs
            {
                ActionKind = PrivilegeEscalationRevertedActionKind.ProtectedAdminRestored,
                AccountName = resolvedName,
                AccountSid = memberSid,
                GroupName = _targetGroupName
            });
        }
    }

    private Principal? FindUserPrincipal(PrincipalContext context, string memberSid, string cleanName)
    {
        Principal? memberPrincipal = null;

        // Try SID match first
        if (!string.IsNullOrEmpty(memberSid) && memberSid.StartsWith("S-1-5"))
        {
            try
            {
                memberPrincipal = Principal.FindByIdentity(context, IdentityType.Sid, memberSid);
            }
            catch (Exception) { }
        }

        // Fallback to SAM Name match
        if (memberPrincipal is null && !string.IsNullOrEmpty(cleanName) && !cleanName.StartsWith("CN="))
        {
            try
            {
                memberPrincipal = Principal.FindByIdentity(context, IdentityType.SamAccountName, cleanName);
            }
            catch (Exception) { }
        }

        return memberPrincipal;
    }

    private static Dictionary<string, string> ReadEventFields(EventRecord record)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Fields are read from the event XML by their Name attribute. If the same name appears
            // twice, the last value is kept.
            var document = XDocument.Parse(record.ToXml());
            foreach (var element in document.Descendants().Where(element => element.Name.LocalName == "Data"))
            {
                var name = element.Attribute("Name")?.Value;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    values[name] = element.Value.Trim();
                }
            }
        }
        catch
        {
            // Unreadable event XML yields no fields, so the event is ignored.
        }

        return values;
    }

    /// <summary>
    /// Disposes of the monitor, stopping the watcher if active.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
