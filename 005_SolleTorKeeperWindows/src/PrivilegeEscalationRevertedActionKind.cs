/*
 * Which reversal was made: child admin removed, or protected admin restored.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace SolleTor.Keeper.Windows;

public enum PrivilegeEscalationRevertedActionKind
{
    ChildAdminRemoved,
    ProtectedAdminRestored
}
