/*
 * Display data for one startup entry, with its source, command line and risk texts fixed at
 * creation. The accent brush defaults to neutral.
 */
using Microsoft.UI.Xaml.Media;

namespace SolleTor.Keeper.App.Models;

public sealed class KeeperStartupEntryViewModel
{
    public string Name { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string CommandLine { get; init; } = string.Empty;
    public bool IsSuspicious { get; init; }
    public string RiskLabel { get; init; } = string.Empty;
    public string RiskText { get; init; } = string.Empty;
    public string DetailText { get; init; } = string.Empty;
    public SolidColorBrush AccentBrush { get; init; } = KeeperVisuals.NeutralBrush;
}
