/*
 * Two allowlist actions on an administrator: demote, or restore.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

public enum KeeperAdminAllowlistActionKind
{
    Demote,
    Restore
}
