namespace SolleTor.Keeper.Windows;

/// <summary>
/// Event arguments raised after a Windows group membership change (4732/4733) was reverted.
/// </summary>
public sealed class PrivilegeEscalationRevertedEventArgs : EventArgs
{
    /// <summary>
    /// The remediation that was taken in response to the event.
    /// </summary>
    public PrivilegeEscalationRevertedActionKind ActionKind { get; init; }

    /// <summary>
    /// SamAccountName as read back from Windows, or the bare event name when Windows gives none.
    /// </summary>
    public string AccountName { get; init; } = string.Empty;

    /// <summary>
    /// SID text from the event. It is empty when the event carried none.
    /// </summary>
    public string AccountSid { get; init; } = string.Empty;

    public string GroupName { get; init; } = string.Empty;
}
