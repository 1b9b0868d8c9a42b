using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.AccountManagement;
using System.Xml.Linq;

namespace SolleTor.Keeper.Windows;

// Watches the Windows Security event log for Event IDs 4732 and 4733 (member added to / removed
// from a local group). For the target group, an addition of a watched account (or of any account
// when no accounts are watched) is removed again (ChildAdminRemoved), and a removal of a
// protected account is added back (ProtectedAdminRestored). Accounts are matched by member SID
// as well as by the trailing account name. If subscribing fails, the monitor reports the error
// and continues without auto-revert.
public sealed class PrivilegeEscalationMonitor : IDisposable
{
    /// <summary>
    /// Null until Start succeeds, and again after Stop. Start does nothing while this is set.
    /// </summary>
    private EventLogWatcher? _watcher;
    private readonly string _targetGroupName;
    private readonly HashSet<string> _watchedAccounts;
    /// <summary>
    /// When set, these delegates are evaluated on every event, so changes to the lists take effect
    /// without restarting the monitor.
    /// </summary>
    private readonly Func<IEnumerable<string>>? _getWatchedAccountsFunc;
    private readonly Func<IEnumerable<string>>? _getProtectedAccountsFunc;

    public event EventHandler<string>? OnEscalationReverted;

    public event EventHandler<PrivilegeEscalationRevertedEventArgs>? OnEscalationRevertedDetails;

    public event EventHandler<Exception>? OnError;

    public PrivilegeEscalationMonitor(
        string targetGroupName = "Administrators",
        IEnumerable<string>? watchedAccounts = null,
        Func<IEnumerable<string>>? getWatchedAccountsFunc = null,
        Func<IEnumerable<string>>? getProtectedAccountsFunc = null)
    {
        _targetGroupName = targetGroupName;
        // Used only when no watched-accounts delegate is given. An empty set means every account
        // added to the group is removed.
        _watchedAccounts = new HashSet<string>(watchedAccounts ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        _getWatchedAccountsFunc = getWatchedAccountsFunc;
        _getProtectedAccountsFunc = getProtectedAccountsFunc;
    }

    public void Start()
    {
        if (_watcher != null)
        {
            return;
        }

        try
        {
            // event 4732: A member was added to a security-enabled local group
            // event 4733: A member was removed from a security-enabled local group
            var query = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=4732 or EventID=4733)]]");
            _watcher = new EventLogWatcher(query);
            _watcher.EventRecordWritten += OnEventRecordWritten;
            // Subscribing to the Security log generally needs elevated rights. A failure here goes
            // to OnError and the monitor stays idle.
            _watcher.Enabled = true;
        }
        catch (Exception ex)
        {
            OnError?.Invoke(this, ex);
        }
    }

    public void Stop()
    {
        if (_watcher != null)
        {
            _watcher.Enabled = false;
            _watcher.EventRecordWritten -= OnEventRecordWritten;
            _watcher.Dispose();
            _watcher = null;
        }
    }

    /// <summary>
    /// Runs on the watcher's thread. Exceptions are routed to OnError so one bad event does not
    /// stop later ones.
    /// </summary>
    private void OnEventRecordWritten(object? sender, EventRecordWrittenEventArgs e)
    {
        if (e.EventRecord == null)
        {
            return;
        }

        try
        {
            var eventId = e.EventRecord.Id;
            var fields = ReadEventFields(e.EventRecord);

            // The group name is read from TargetUserName, with TargetAccountName as a fallback.
            // Events with neither are ignored.
            if (!fields.TryGetValue("TargetUserName", out var targetGroup) &&
                !fields.TryGetValue("TargetAccountName", out targetGroup))
            {
                return;
            }

            // The group is matched by name only, case-insensitively.
            if (!string.Equals(targetGroup, _targetGroupName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            fields.TryGetValue("MemberSid", out var memberSid);
            fields.TryGetValue("MemberName", out var memberName);

            if (eventId == 4732)
            {
                // Missing fields become empty strings. An empty SID then only matches via the name
                // lookup in FindUserPrincipal.
                RevertPrivilegeEscalation(memberSid ?? string.Empty, memberName ?? string.Empty);
            }
            else if (eventId == 4733)
            {
                RevertPrivilegeRemoval(memberSid ?? string.Empty, memberName ?? string.Empty);
            }
        }
        catch (Exception ex)
        {
            OnError?.Invoke(this, ex);
        }
    }

    private void RevertPrivilegeEscalation(string memberSid, string memberName)
    {
        var cleanName = memberName;
        if (cleanName.Contains('\\'))
        {
            cleanName = cleanName.Split('\\').Last();
        }

        var watchedAccounts = _getWatchedAccountsFunc?.Invoke() ?? _watchedAccounts;
        // A HashSet returned by the delegate is reused as is, keeping whatever comparer it was
        // built with. Other sequences get a case-insensitive set.
        var watchedAccountSet = watchedAccounts as HashSet<string> ?? new HashSet<string>(watchedAccounts, StringComparer.OrdinalIgnoreCase);

        if (watchedAccountSet.Count > 0 && !watchedAccountSet.Contains(memberSid) && !watchedAccountSet.Contains(cleanName))
        {
            return;
        }

        using var context = new PrincipalContext(ContextType.Machine);
        using var groupPrincipal = GroupPrincipal.FindByIdentity(context, IdentityType.Name, _targetGroupName);
        if (groupPrincipal == null)
        {
            return;
        }

        var userPrincipal = FindUserPrincipal(context, memberSid, cleanName);
        // The membership check prevents a second removal and a duplicate notification for an
        // account already gone.
        if (userPrincipal != null && groupPrincipal.Members.Contains(userPrincipal))
        {
            groupPrincipal.Members.Remove(userPrincipal);
            groupPrincipal.Save();

            var targetName = userPrincipal.SamAccountName ?? cleanName;
            // The name delegate gets a readable message; the details event carries the same action
            // in structured form.
            OnEscalationReverted?.Invoke(this, $"Successfully reverted unauthorized addition of '{targetName}' to '{_targetGroupName}'.");
            OnEscalationRevertedDetails?.Invoke(
                this,
                new PrivilegeEscalationRevertedEventArgs
                {
                    ActionKind = PrivilegeEscalationRevertedActionKind.ChildAdminRemoved,
                    AccountName = targetName,
                    AccountSid = memberSid,
                    GroupName = _targetGroupName,
                });
        }
    }

    private void RevertPrivilegeRemoval(string memberSid, string memberName)
    {
        // Without a protected-accounts delegate, removals are never reverted. An empty protected
        // list has the same effect.
        if (_getProtectedAccountsFunc == null)
        {
            return;
        }

        var cleanName = memberName;
        if (cleanName.Contains('\\'))
        {
            cleanName = cleanName.Split('\\').Last();
        }

        var protectedAccounts = _getProtectedAccountsFunc();
        var protectedAccountSet = protectedAccounts as HashSet<string> ?? new HashSet<string>(protectedAccounts, StringComparer.OrdinalIgnoreCase);

        if (protectedAccountSet.Count == 0 || (!protectedAccountSet.Contains(memberSid) && !protectedAccountSet.Contains(cleanName)))
        {
            return;
        }

        using var context = new PrincipalContext(ContextType.Machine);
        using var groupPrincipal = GroupPrincipal.FindByIdentity(context, IdentityType.Name, _targetGroupName);
        if (groupPrincipal == null)
        {
            return;
        }

        var userPrincipal = FindUserPrincipal(context, memberSid, cleanName);
        // Adds the account back only if it is still absent. This also stops the repeat 4732 event
        // from this Add from triggering anything, provided the account is not also watched.
        if (userPrincipal != null && !groupPrincipal.Members.Contains(userPrincipal))
        {
            groupPrincipal.Members.Add(userPrincipal);
            groupPrincipal.Save();

            var targetName = userPrincipal.SamAccountName ?? cleanName;
            OnEscalationReverted?.Invoke(this, $"Successfully reverted unauthorized removal of protected account '{targetName}' from '{_targetGroupName}'.");
            OnEscalationRevertedDetails?.Invoke(
                this,
                new PrivilegeEscalationRevertedEventArgs
                {
                    ActionKind = PrivilegeEscalationRevertedActionKind.ProtectedAdminRestored,
                    AccountName = targetName,
                    AccountSid = memberSid,
                    GroupName = _targetGroupName,
                });
        }
    }

    /// <summary>
    /// Looks up by SID first, then by account name. Lookup errors count as not found, so the caller
    /// simply skips the account.
    /// </summary>
    private Principal? FindUserPrincipal(PrincipalContext context, string memberSid, string cleanName)
    {
        Principal? userPrincipal = null;

        // Only NT-authority SIDs (S-1-5…) are tried by SID. Other values fall through to the name
        // lookup.
        if (!string.IsNullOrEmpty(memberSid) && memberSid.StartsWith("S-1-5"))
        {
            try
            {
                userPrincipal = Principal.FindByIdentity(context, IdentityType.Sid, memberSid);
            }
            catch (Exception)
            {
            }
        }

        // Names that look like LDAP distinguished names are not tried as SAM account names.
        if (userPrincipal == null && !string.IsNullOrEmpty(cleanName) && !cleanName.StartsWith("CN="))
        {
            try
            {
                userPrincipal = Principal.FindByIdentity(context, IdentityType.SamAccountName, cleanName);
            }
            catch (Exception)
            {
            }
        }

        return userPrincipal;
    }

    /// <summary>
    /// Returns each named Data element of the event XML, trimmed. A parse failure gives an empty
    /// map, which makes the caller ignore the event.
    /// </summary>
    private static Dictionary<string, string> ReadEventFields(EventRecord record)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var doc = XDocument.Parse(record.ToXml());
            foreach (var element in doc.Descendants().Where(element => element.Name.LocalName == "Data"))
            {
                var name = element.Attribute("Name")?.Value;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    result[name] = element.Value.Trim();
                }
            }
        }
        catch
        {
        }

        return result;
    }

    public void Dispose()
    {
        Stop();
    }
}

public sealed class PrivilegeEscalationRevertedEventArgs : EventArgs
{
    public PrivilegeEscalationRevertedActionKind ActionKind { get; init; }

    public string AccountName { get; init; } = string.Empty;

    public string AccountSid { get; init; } = string.Empty;

    public string GroupName { get; init; } = string.Empty;
}
