/*
 * Carries one account logon or logoff observation from the session monitor: which event, whose
 * account and domain, the logon type, and when it happened in UTC.
 */
namespace SolleTor.Keeper.Windows;

public sealed class AccountSessionChangedEventArgs : EventArgs
{
    public AccountSessionEventKind EventKind { get; init; }

    public int EventId { get; init; }

    public string AccountName { get; init; } = string.Empty;

    public string AccountSid { get; init; } = string.Empty;

    public string DomainName { get; init; } = string.Empty;

    public int? LogonType { get; init; }

    public DateTimeOffset OccurredAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
