using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// One child the SimpleApp setup covers - nickname plus either an existing local account's
/// sid/name or an intent to create a new (passwordless) one during this very setup.
/// </summary>
public sealed class KeeperSetupChildIntent
{
    public string Nickname { get; init; } = string.Empty;
    public bool CreateNewWindowsAccount { get; init; }
    public string WindowsUserName { get; init; } = string.Empty;
    public string WindowsSid { get; init; } = string.Empty;
    /// <summary>
    /// Empty when the child has no remote id; such children are sent without one.
    /// </summary>
    public string ChildId { get; init; } = string.Empty;
    /// <summary>"sites", "off", or "" until chosen (see KeeperWebMonitoring).</summary>
    public string WebMonitoring { get; set; } = string.Empty;
}
