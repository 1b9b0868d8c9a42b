/*
 * Immutable data for one entry asking permission for an executable path; its properties are set
 * only at initialization.
 */
namespace SolleTor.Keeper.EM.Models;

public sealed class PathPermissionRequestViewModel
{
    public string TrackingKey { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string ExecutablePath { get; init; } = string.Empty;
    public string DetailText { get; init; } = string.Empty;
    public bool CanRequestPermission { get; init; }
}
