using Microsoft.UI.Xaml.Media;

namespace SolleTor.Keeper.EM.Models;

/// <summary>
/// One drill-down row under an app or group in the apps card.
/// </summary>
public sealed class AppSubItemViewModel
{
    public string DisplayName { get; init; } = string.Empty;
    public string DetailText { get; init; } = string.Empty;
    public string TimeUsedText { get; init; } = string.Empty;
    public SolidColorBrush? AccentBrush { get; init; }
}
