/*
 * Holds the display state of one tracked app or group row and raises PropertyChanged so bound UI
 * can refresh. Plain values go through SetProperty, which skips equal values. The four brushes go
 * through SetBrushProperty, which compares color and opacity so that an equal brush keeps the
 * existing instance. The drill-down members are computed from SubItems and the expansion flag on
 * each read, and the expansion setter raises change events for the members that depend on it.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UWPColor = Windows.UI.Color;
using WrapGrid = Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid;
using Microsoft.Win32;
using Windows.Foundation.Metadata;
using System.ServiceProcess;

namespace SolleTor.Keeper.EM.Models;
public sealed class AppQuotaItemViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Uses the type's default equality, so strings compare by content. Assigning an equal value
    /// returns false and raises nothing; otherwise the field is stored first and then the event
    /// fires, so handlers read the new value.
    /// </summary>
    private bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// A new brush whose Color and Opacity match the stored one is dropped, leaving the existing
    /// instance in the field and the binding untouched. If either brush is null the comparison is
    /// skipped, and the new value replaces the old one with a notification.
    /// </summary>
    private bool SetBrushProperty(ref SolidColorBrush storage, SolidColorBrush value, [CallerMemberName] string? propertyName = null)
    {
        // Compare colors rather than references
        if (storage is not null && value is not null
            && storage.Color == value.Color
            && storage.Opacity == value.Opacity)
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private string _trackingKey = string.Empty;
    private string _displayName = string.Empty;
    private string _state = string.Empty;
    private string _timeUsedText = string.Empty;
    private string _statusBadgeText = string.Empty;
    private string _timeRemainingText = string.Empty;
    private string _dailyLimitText = string.Empty;
    private bool _isRunning;
    private bool _isBlocked;
    private bool _isTemporaryUnlock;
    private bool _hasDailyLimit;
    private bool _isGroup;

    // Progress properties
    private double _progressFraction; // 0.0 to 1.0 for the progress bar Value
    private double _progressPercentage; // 0 to 100 for display
    /// <summary>
    /// Left at the enum default, which is Visible, until a caller sets it.
    /// </summary>
    private Visibility _progressBarVisibility;

    // Color properties stored as hex strings
    private string _statusBadgeBackground = string.Empty;
    private string _statusBadgeForeground = string.Empty;
    private string _progressBarForeground = string.Empty;
    private string _category = string.Empty;

    // Cached brush objects - reused across refreshes to prevent flickering
    // These are only replaced when color values actually change
    private SolidColorBrush _statusBadgeBackgroundBrush = new(Colors.Transparent);
    /// <summary>
    /// These starting brushes stay in use until a setter supplies one with a different color or
    /// opacity. The progress bar and category brushes start as separate instances with the same
    /// opaque color.
    /// </summary>
    private SolidColorBrush _statusBadgeForegroundBrush = new(Colors.Gray);
    private SolidColorBrush _progressBarForegroundBrush = new(ColorHelper.FromArgb(255, 81, 43, 212));
    private SolidColorBrush _categoryBrush = new(ColorHelper.FromArgb(255, 81, 43, 212));

    /// <summary>
    /// A plain list: replacing or filling it raises no event. DrillDownHintText and
    /// SubListVisibility are re-read only when IsSubListExpanded changes, and HasSubItems and
    /// SubItemsToggleVisibility never raise an event of their own.
    /// </summary>
    public List<AppSubItemViewModel> SubItems { get; set; } = new();

    public string TrackingKey { get => _trackingKey; set => SetProperty(ref _trackingKey, value); }
    public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }
    public string State { get => _state; set => SetProperty(ref _state, value); }
    public bool IsRunning { get => _isRunning; set => SetProperty(ref _isRunning, value); }
    public bool IsBlocked { get => _isBlocked; set => SetProperty(ref _isBlocked, value); }
    public bool IsTemporaryUnlock { get => _isTemporaryUnlock; set => SetProperty(ref _isTemporaryUnlock, value); }
    public bool HasDailyLimit { get => _hasDailyLimit; set => SetProperty(ref _hasDailyLimit, value); }
    public bool IsGroup { get => _isGroup; set => SetProperty(ref _isGroup, value); }
    public string TimeUsedText { get => _timeUsedText; set => SetProperty(ref _timeUsedText, value); }
    public string StatusBadgeText { get => _statusBadgeText; set => SetProperty(ref _statusBadgeText, value); }
    public string TimeRemainingText { get => _timeRemainingText; set => SetProperty(ref _timeRemainingText, value); }
    public string DailyLimitText { get => _dailyLimitText; set => SetProperty(ref _dailyLimitText, value); }
    public double ProgressFraction { get => _progressFraction; set => SetProperty(ref _progressFraction, value); }
    public double ProgressPercentage { get => _progressPercentage; set => SetProperty(ref _progressPercentage, value); }
    public Visibility ProgressBarVisibility { get => _progressBarVisibility; set => SetProperty(ref _progressBarVisibility, value); }

    // Hex color properties
    public string StatusBadgeBackground { get => _statusBadgeBackground; set => SetProperty(ref _statusBadgeBackground, value); }
    public string StatusBadgeForeground { get => _statusBadgeForeground; set => SetProperty(ref _statusBadgeForeground, value); }
    public string ProgressBarForeground { get => _progressBarForeground; set => SetProperty(ref _progressBarForeground, value); }
    public string Category { get => _category; set => SetProperty(ref _category, value); }

    // Brush objects - reused across refreshes, only updated when colors actually change
    public SolidColorBrush StatusBadgeBackgroundBrush { get => _statusBadgeBackgroundBrush; set => SetBrushProperty(ref _statusBadgeBackgroundBrush, value); }
    public SolidColorBrush StatusBadgeForegroundBrush { get => _statusBadgeForegroundBrush; set => SetBrushProperty(ref _statusBadgeForegroundBrush, value); }
    public SolidColorBrush ProgressBarForegroundBrush { get => _progressBarForegroundBrush; set => SetBrushProperty(ref _progressBarForegroundBrush, value); }
    public SolidColorBrush CategoryBrush { get => _categoryBrush; set => SetBrushProperty(ref _categoryBrush, value); }

    // Drill-down hooks
    public bool HasSubItems => SubItems.Count > 0;
    public Visibility SubItemsToggleVisibility => HasSubItems ? Visibility.Visible : Visibility.Collapsed;
    private bool _isSubListExpanded;
    public bool IsSubListExpanded
    {
        get => _isSubListExpanded;
        set
        {
            // Events fire only on a real change. SubListVisibility, ChevronGlyph and
            // DrillDownHintText are computed from this flag and have no setters, so their names
            // are raised here for the UI to re-read them.
            if (_isSubListExpanded != value)
            {
                _isSubListExpanded = value;
                OnPropertyChanged(nameof(IsSubListExpanded));
                OnPropertyChanged(nameof(SubListVisibility));
                OnPropertyChanged(nameof(ChevronGlyph));
                OnPropertyChanged(nameof(DrillDownHintText));
            }
        }
    }
    /// <summary>
    /// Both conditions are needed: an expanded row with an empty SubItems list stays collapsed.
    /// </summary>
    public Visibility SubListVisibility => (_isSubListExpanded && HasSubItems) ? Visibility.Visible : Visibility.Collapsed;
    public string ChevronGlyph => _isSubListExpanded ? "▲" : "▼";
    /// <summary>
    /// The collapsed text counts items, e.g. 1 sub-item gives "1 item" and 3 give "3 items"; the
    /// expanded text is fixed.
    /// </summary>
    public string DrillDownHintText => _isSubListExpanded ? "Hide details" : $"{SubItems.Count} item{(SubItems.Count > 1 ? "s" : "")}";
}
