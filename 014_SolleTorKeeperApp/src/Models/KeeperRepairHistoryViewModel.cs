/*
 * Display data for one repair history entry, with fixed texts and an accent brush. Only the
 * expanded state raises change notifications, through the generated IsExpanded property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;

namespace SolleTor.Keeper.App.Models;

public sealed partial class KeeperRepairHistoryViewModel : ObservableObject
{
    public string Key { get; init; } = string.Empty;
    public string SummaryLine { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;
    public string ActionLabel { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string ExecutedAtText { get; init; } = string.Empty;
    public SolidColorBrush AccentBrush { get; init; } = KeeperVisuals.NeutralBrush;

    [ObservableProperty]
    private bool _isExpanded;
}
