/*
 * Display data for one user account: identity and risk fields are fixed at creation with init,
 * while watch, nickname, child-link and picker-visibility fields use set and can be changed
 * afterwards. The accent brush defaults to the neutral brush from KeeperVisuals.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using SolleTor.Keeper.Contracts;
using Windows.System;
using Windows.UI;

namespace SolleTor.Keeper.App.Models;

public sealed class KeeperAccountViewModel
{
    public string UserName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Sid { get; init; } = string.Empty;
    public bool IsEnabled { get; init; }
    public bool IsAdministrator { get; init; }
    public bool IsBuiltIn { get; init; }
    /// <summary>
    /// From here the setters are plain auto-properties without change notification, so bound views
    /// do not see later assignments on their own.
    /// </summary>
    public bool IsWatched { get; set; }
    public string Nickname { get; set; } = string.Empty;
    public string ChildId { get; set; } = string.Empty;
    public bool IsChildPickerEnabled { get; set; }
    public IReadOnlyList<string> ChildOptions { get; set; } = Array.Empty<string>();
    public string ChildLinkStatus { get; set; } = string.Empty;
    public Visibility ChildPickerVisibility { get; set; } = Visibility.Collapsed;
    public Visibility ChildPickerHintVisibility { get; set; } = Visibility.Collapsed;
    public string RiskLabel { get; init; } = string.Empty;
    public string RiskText { get; init; } = string.Empty;
    public SolidColorBrush AccentBrush { get; init; } = KeeperVisuals.NeutralBrush;
    public bool IsProtectedParent { get; set; }
    public bool IsIgnored { get; set; }
    public RepairActionDefinition? RepairAction { get; init; }
    /// <summary>
    /// A null RepairAction gives false, as does an action whose CanExecuteLocally is false.
    /// </summary>
    public bool CanRepair => RepairAction?.CanExecuteLocally == true;
}
