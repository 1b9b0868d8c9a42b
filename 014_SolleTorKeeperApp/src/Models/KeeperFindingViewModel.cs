/*
 * Display data for one finding, with fixed text, evidence and suggested repairs plus two expand
 * flags that raise change notifications. The class is partial so the CommunityToolkit generator
 * can add the notifying properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolleTor.Keeper.Contracts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;

namespace SolleTor.Keeper.App.Models;

public sealed partial class KeeperFindingViewModel : ObservableObject
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string SeverityKey { get; init; } = string.Empty;
    public string SeverityLabel { get; init; } = string.Empty;
    public string SeverityDescription { get; init; } = string.Empty;
    public string CategoryKey { get; init; } = string.Empty;
    public string CategoryLabel { get; init; } = string.Empty;
    public string ActionIntro { get; init; } = string.Empty;
    public string DetailText { get; init; } = string.Empty;
    public SolidColorBrush AccentBrush { get; init; } = KeeperVisuals.NeutralBrush;
    /// <summary>
    /// Collections default to empty arrays, so views can enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<FindingEvidence> Evidence { get; init; } = Array.Empty<FindingEvidence>();
    public IReadOnlyList<RepairActionDefinition> SuggestedRepairs { get; init; } = Array.Empty<RepairActionDefinition>();

    /// <summary>
    /// The generator turns this field into a public IsExpanded property that raises PropertyChanged
    /// when the value changes.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// Generates AreDetailsExpanded, a separate flag, so the details section can be toggled apart
    /// from the card itself.
    /// </summary>
    [ObservableProperty]
    private bool _areDetailsExpanded;
}
