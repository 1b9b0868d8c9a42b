/*
 * Distinguishes an account logon event from a logoff or disconnect.
 */
#pragma warning disable CA1416 // Windows-only enforcement — the agent targets Windows

namespace SolleTor.Keeper.Windows;

public enum AccountSessionEventKind
{
    Logon,
    LogoffOrDisconnect
}
