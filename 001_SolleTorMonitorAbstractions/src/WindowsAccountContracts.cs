/*
 * Models Windows account data. A provider captures a timestamped snapshot of accounts and
 * administrator members. A session monitor, once started, raises asynchronous events for logon,
 * logoff, lock and unlock, each carrying the user, SID, session id and UTC time.
 */
namespace SolleTor.Monitor.Abstractions;

public interface IWindowsAccountProvider
{
    Task<WindowsAccountSnapshot> CaptureAsync(CancellationToken cancellationToken);
}

/// <summary>
/// AdministratorMembers holds plain strings, kept apart from each account's own IsAdministrator
/// flag.
/// </summary>
public sealed record WindowsAccountSnapshot(
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<WindowsAccount> Accounts,
    IReadOnlyList<string> AdministratorMembers);

public sealed record WindowsAccount(
    string UserName,
    string DisplayName,
    string Sid,
    bool IsEnabled,
    bool IsAdministrator,
    bool IsBuiltIn,
    string ProfilePath);

public enum WindowsSessionEventKind
{
    Logon,
    Logoff,
    Lock,
    Unlock
}

public sealed record WindowsSessionEvent(
    WindowsSessionEventKind Kind,
    string UserName,
    string UserSid,
    int SessionId,
    DateTimeOffset OccurredAtUtc);

public interface IWindowsSessionMonitor
{
    /// <summary>
    /// Handlers return a Task, so each subscriber can await work per event.
    /// </summary>
    event Func<WindowsSessionEvent, Task> SessionChanged;

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
