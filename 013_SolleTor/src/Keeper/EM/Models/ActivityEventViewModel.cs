using Microsoft.UI.Xaml.Media;

namespace SolleTor.Keeper.EM.Models;

/// <summary>
/// One entry of the recent activity card: an alert the child was shown or a request they made.
/// </summary>
public sealed class ActivityEventViewModel
{
    public string TimestampText { get; init; } = string.Empty;
    public string IconGlyph { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public SolidColorBrush? AccentBrush { get; init; }
    public SolidColorBrush? BadgeBackgroundBrush { get; init; }
}
