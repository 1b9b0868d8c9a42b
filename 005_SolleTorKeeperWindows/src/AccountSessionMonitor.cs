/*
 * Watches the Windows Security event log for events 4624, 4634 and 4647 and turns each record into
 * an AccountSessionChangedEventArgs. Each record's XML Data fields are read into a dictionary,
 * then filtered by logon type and by account. Every logon that passes raises OnInteractiveLogon,
 * and any event whose account name or SID is watched also raises OnWatchedAccountSessionChanged.
 * Errors from setup or handling go to OnError instead of propagating.
 */
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;

namespace SolleTor.Keeper.Windows;

public sealed class AccountSessionMonitor : IDisposable
{
    /// <summary>
    /// Queried on every matching record, so changes to the caller's lists take effect without
    /// restarting the watcher.
    /// </summary>
    private readonly Func<IEnumerable<string>> _getWatchedAccounts;
    private readonly Func<IEnumerable<string>> _getWatchedAccountSids;
    private EventLogWatcher? _watcher;

    public AccountSessionMonitor(Func<IEnumerable<string>> getWatchedAccounts, Func<IEnumerable<string>> getWatchedAccountSids)
    {
        _getWatchedAccounts = getWatchedAccounts;
        _getWatchedAccountSids = getWatchedAccountSids;
    }

    public event EventHandler<AccountSessionChangedEventArgs>? OnInteractiveLogon;
    public event EventHandler<AccountSessionChangedEventArgs>? OnWatchedAccountSessionChanged;
    public event EventHandler<Exception>? OnError;

    public void Start()
    {
        // Calling Start again while running does nothing, so only one watcher and one subscription
        // exist at a time.
        if (_watcher is not null)
        {
            return;
        }

        try
        {
            var query = new EventLogQuery(
                "Security",
                PathType.LogName,
                "*[System[(EventID=4624 or EventID=4634 or EventID=4647)]]"
            );
            _watcher = new EventLogWatcher(query);
            _watcher.EventRecordWritten += OnEventRecordWritten;
            _watcher.Enabled = true;
        }
        catch (Exception ex)
        {
            OnError?.Invoke(this, ex);
        }
    }

    public void Stop()
    {
        if (_watcher is null)
        {
            return;
        }

        // Disabling before unhooking and disposing stops new callbacks. Clearing the field lets a
        // later Start create a fresh watcher and makes repeated Stop or Dispose calls return
        // early.
        _watcher.Enabled = false;
        _watcher.EventRecordWritten -= OnEventRecordWritten;
        _watcher.Dispose();
        _watcher = null;
    }

    public void Dispose()
    {
        Stop();
    }

    private void OnEventRecordWritten(object? sender, EventRecordWrittenEventArgs args)
    {
        if (args.EventRecord is null)
        {
            return;
        }

        try
        {
            var sessionEvent = CreateSessionEvent(args.EventRecord);
            if (sessionEvent is null)
            {
                return;
            }

            // Both events can fire for one logon record, with OnInteractiveLogon first; logoff
            // records reach only the watched-account event.
            if (sessionEvent.EventKind == AccountSessionEventKind.Logon)
            {
                OnInteractiveLogon?.Invoke(this, sessionEvent);
            }

            if (IsWatchedAccount(sessionEvent))
            {
                OnWatchedAccountSessionChanged?.Invoke(this, sessionEvent);
            }
        }
        catch (Exception ex)
        {
            OnError?.Invoke(this, ex);
        }
    }

    private AccountSessionChangedEventArgs? CreateSessionEvent(EventRecord record)
    {
        var fields = ReadEventFields(record);
        // Only 4624 counts as a logon; 4634 and 4647 both map to LogoffOrDisconnect. Event 4647
        // skips the logon type check below, so it is kept even when no LogonType field exists.
        var eventKind = record.Id == 4624 ? AccountSessionEventKind.Logon : AccountSessionEventKind.LogoffOrDisconnect;
        var logonType = ReadLogonType(fields);
        if ((record.Id is 4624 or 4634) && !IsInteractiveLogonType(logonType))
        {
            return null;
        }

        // Target fields win over Subject fields; e.g. an empty TargetUserName with SubjectUserName
        // "bob" yields "bob".
        var accountName = FirstNonEmpty(Field(fields, "TargetUserName"), Field(fields, "SubjectUserName"));
        var accountSid = FirstNonEmpty(Field(fields, "TargetUserSid"), Field(fields, "SubjectUserSid"));
        var domainName = FirstNonEmpty(Field(fields, "TargetDomainName"), Field(fields, "SubjectDomainName"));
        // If the XML could not be read, the fields are empty and so is the name, so the record is
        // dropped here or at the logon type check.
        if (IsSystemAccount(accountName, accountSid))
        {
            return null;
        }

        // TimeCreated is taken as local clock time and converted to UTC, so on a UTC+2 machine
        // 10:00 becomes 08:00Z; a missing timestamp falls back to the current time.
        return new AccountSessionChangedEventArgs
        {
            EventKind = eventKind,
            EventId = record.Id,
            AccountName = CleanAccountName(accountName),
            AccountSid = accountSid,
            DomainName = domainName,
            LogonType = logonType,
            OccurredAtUtc = record.TimeCreated is { } time
                ? new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Local)).ToUniversalTime()
                : DateTimeOffset.UtcNow
        };
    }

    private bool IsWatchedAccount(AccountSessionChangedEventArgs sessionEvent)
    {
        // The sets are rebuilt on each call. Names compare case-insensitively against the
        // domain-stripped AccountName, and a blank SID never matches.
        var watchedAccounts = new HashSet<string>(_getWatchedAccounts(), StringComparer.OrdinalIgnoreCase);
        var watchedAccountSids = new HashSet<string>(_getWatchedAccountSids(), StringComparer.OrdinalIgnoreCase);
        return watchedAccounts.Contains(sessionEvent.AccountName) ||
               (!string.IsNullOrWhiteSpace(sessionEvent.AccountSid) && watchedAccountSids.Contains(sessionEvent.AccountSid));
    }

    private static int? ReadLogonType(IReadOnlyDictionary<string, string> fields)
    {
        return int.TryParse(Field(fields, "LogonType"), out var value) ? value : null;
    }

    private static bool IsInteractiveLogonType(int? logonType)
    {
        return logonType is 2 or 7 or 10 or 11;
    }

    private static bool IsSystemAccount(string? accountName, string? accountSid)
    {
        // A blank name counts as a system account, so records without a usable name are never
        // raised.
        if (string.IsNullOrWhiteSpace(accountName))
        {
            return true;
        }

        if (accountName.EndsWith('$'))
        {
            return true;
        }

        return string.Equals(accountName, "SYSTEM", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(accountName, "LOCAL SERVICE", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(accountName, "NETWORK SERVICE", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(accountName, "ANONYMOUS LOGON", StringComparison.OrdinalIgnoreCase) ||
               accountSid is "S-1-5-18" or "S-1-5-19" or "S-1-5-20";
    }

    private static string CleanAccountName(string? accountName)
    {
        var slashIndex = accountName?.LastIndexOf('\\') ?? -1;
        // Keeps only the part after the last backslash, so CORP\alice becomes alice; null becomes
        // empty.
        return slashIndex >= 0 ? accountName![(slashIndex + 1)..] : accountName ?? string.Empty;
    }

    private static string Field(IReadOnlyDictionary<string, string> fields, string name)
    {
        return fields.TryGetValue(name, out var value) ? value : string.Empty;
    }

    private static string FirstNonEmpty(params string[]? values)
    {
        // Returns the first value that is not null or whitespace, trimmed, or empty if no value
        // qualifies.
        return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    private static Dictionary<string, string> ReadEventFields(EventRecord record)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Each Data element with a Name attribute becomes one entry, with case-insensitive
            // keys and trimmed values; a repeated name keeps its last value.
            var xml = XDocument.Parse(record.ToXml());
            foreach (var element in xml.Descendants().Where(element => element.Name.LocalName == "Data"))
            {
                var name = element.Attribute("Name")?.Value;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    fields[name] = element.Value.Trim();
                }
            }
        }
        catch
        {
        }

        // Any parse failure is swallowed, so the result may be partial or empty rather than an
        // exception.
        return fields;
    }
}
