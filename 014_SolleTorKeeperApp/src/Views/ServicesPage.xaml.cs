/*
 * Lets a parent turn the keeper's protections on and off, manage custom allowed and blocked
 * executable folders, choose an approved time zone, and see the state of the keeper services and
 * of the Windows Family Safety parts. User edits go straight to App.Instance.Session setters.
 * Session StateChanged and RepairProgressChanged events come back through OnSessionStateChanged,
 * which runs RenderAll on the UI thread. RenderAll copies configuration into the controls while
 * _isRendering mutes the change handlers, rebuilds both path lists, then draws the status rows,
 * repair banner and task and file lists from Session.CurrentReport. Folders are chosen through a
 * nested COM wrapper over the shell's file dialog in folder mode.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage;
using SolleTor.Keeper.App.Models;
using SolleTor.Keeper.App.Services;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Windows;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace SolleTor.Keeper.App.Views;

public sealed partial class ServicesPage : Page
{
    /// <summary>
    /// Scheduled tasks that the task list always shows, one row each and in this order. A path not
    /// found in the snapshot still gets a row, built as a placeholder whose State is "Missing".
    /// </summary>
    private static readonly string[] RequiredFamilySafetyTaskPaths =
    {
        "\\Microsoft\\Windows\\Shell\\FamilySafetyMonitor",
        "\\Microsoft\\Windows\\Shell\\FamilySafetyRefreshTask"
    };

    /// <summary>
    /// True only while RenderConfigurationControls pushes configuration into controls. The change
    /// handlers return early while it is set, so programmatic IsOn or IsChecked updates are not
    /// written back to the session as if the user had made them.
    /// </summary>
    private bool _isRendering;
    /// <summary>
    /// Loaded once per page instance. It is the combo box item source and also the lookup table for
    /// the approved time zone's display name and selection.
    /// </summary>
    private readonly IReadOnlyList<KeeperTimeZoneOption> _timeZoneOptions = KeeperTimeZoneOptions.Load();

    /// <summary>
    /// Row item for both the allowed and the blocked path lists. Record equality on Path is
    /// ordinal, so the list code in this page matches selections by comparing Path values
    /// case-insensitively instead.
    /// </summary>
    public sealed record AllowedExecutablePathViewModel(string Path)
    {
        /// <summary>
        /// Factory with a method-group shape, so RenderPathList can map plain strings with
        /// Select(AllowedExecutablePathViewModel.CustomPath).
        /// </summary>
        public static AllowedExecutablePathViewModel CustomPath(string path) => new(path);
    }

    /// <summary>
    /// Thin COM interop around the shell file dialog, used only to choose a folder. It returns a
    /// plain path string and releases the shell item and dialog objects before returning.
    /// </summary>
    private static class NativeFolderPicker
    {
        /// <summary>
        /// HRESULT that PickFolder treats as the user cancelling. It maps to a null result rather
        /// than an exception.
        /// </summary>
        private const int CancelledHResult = unchecked((int)0x800704C7);

        /// <summary>
        /// Shows a modal folder dialog owned by ownerHandle and runs synchronously until the dialog
        /// closes. It returns the chosen file-system path, or null on cancel. Any other failing
        /// HRESULT is thrown through Marshal.ThrowExceptionForHR.
        /// </summary>
        public static string? PickFolder(nint ownerHandle, string title)
        {
            // Creating the ComImport class instantiates the shell dialog object. The cast to
            // IFileDialog queries an interface on that same object, so dialog and fileDialog share
            // one underlying instance and only dialog is released below.
            var dialog = new FileOpenDialog();
            var fileDialog = (IFileDialog)dialog;
            IShellItem? shellItem = null;

            try
            {
                // The existing options are read first and the three flags are OR'd in. This keeps
                // the dialog's defaults while adding folder picking, file-system-only results and
                // an existing-path requirement.
                fileDialog.GetOptions(out var options);
                fileDialog.SetOptions(options | FileOpenOptions.PickFolders | FileOpenOptions.ForceFileSystem | FileOpenOptions.PathMustExist);
                fileDialog.SetTitle(title);

                // Because of PreserveSig, Show returns a raw HRESULT. That lets the cancel case be
                // told apart from real errors before anything throws.
                var hr = fileDialog.Show(ownerHandle);
                if (hr == CancelledHResult)
                {
                    return null;
                }

                // Any negative HRESULT other than cancel is a failure. ThrowExceptionForHR raises
                // the matching managed exception; PickExecutableFolderAsync catches it when it is
                // a COMException or an InvalidOperationException.
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                // Reached only after a successful Show. shellItem is assigned here so that the
                // outer finally can release it even if GetDisplayName throws.
                fileDialog.GetResult(out shellItem);
                // GetDisplayName hands back a pointer to a Unicode string that the shell allocated
                // with the COM task allocator. This code owns that buffer and must free it.
                shellItem.GetDisplayName(ShellItemDisplayName.FileSystemPath, out var displayNameAddress);

                try
                {
                    // PtrToStringUni copies the characters into a managed string. The native
                    // buffer can therefore be freed in the finally right after, while the returned
                    // string stays valid.
                    return Marshal.PtrToStringUni(displayNameAddress);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(displayNameAddress);
                }
            }
            finally
            {
                // Releases the wrappers right away instead of waiting for finalization. shellItem
                // is still null when the dialog was cancelled or failed before GetResult, which is
                // why it is null-checked.
                if (shellItem is not null && Marshal.IsComObject(shellItem))
                {
                    Marshal.ReleaseComObject(shellItem);
                }

                if (Marshal.IsComObject(dialog))
                {
                    Marshal.ReleaseComObject(dialog);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors the shell's dialog option bits, but only the three values this page sets are
    /// declared. GetOptions returns the full mask into this type, so undeclared bits are still
    /// carried through the OR in PickFolder.
    /// </summary>
    [Flags]
    private enum FileOpenOptions : uint
    {
        PickFolders = 0x00000020,
        ForceFileSystem = 0x00000040,
        PathMustExist = 0x00000800
    }

    /// <summary>
    /// The shell's file dialog object (CLSID_FileOpenDialog); PickFolder reaches it through IFileDialog.
    /// </summary>
    [ComImport]
    [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialog
    {
    }

    /// <summary>
    /// The methods must be declared in COM vtable slot order, starting with Show. Reordering,
    /// removing or inserting a member shifts every later slot, and calls then land on the wrong
    /// native method. Only Show, SetOptions, GetOptions, SetTitle and GetResult are called; the
    /// other members exist to hold their slots.
    /// </summary>
    [ComImport]
    [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        /// <summary>
        /// Without PreserveSig, a failing HRESULT from Show would be thrown automatically. That
        /// would include the cancel code, which PickFolder returns as null.
        /// </summary>
        [PreserveSig]
        int Show(nint parent);
        void SetFileTypes(uint fileTypesCount, nint fileTypes);
        void SetFileTypeIndex(uint fileTypeIndex);
        void GetFileTypeIndex(out uint fileTypeIndex);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(FileOpenOptions options);
        void GetOptions(out FileOpenOptions options);
        void SetDefaultFolder(IShellItem shellItem);
        void SetFolder(IShellItem shellItem);
        void GetFolder(out IShellItem shellItem);
        void GetCurrentSelection(out IShellItem shellItem);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName(out nint name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem shellItem);
        void AddPlace(IShellItem shellItem, uint fileDialogAddPlace);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string defaultExtension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
    }

    /// <summary>
    /// The same slot-order rule as IFileDialog applies here. Only GetDisplayName is called, and
    /// BindToHandler and GetParent must stay declared ahead of it to keep its slot.
    /// </summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bindContext, ref Guid handlerId, ref Guid interfaceId, out nint result);
        void GetParent(out IShellItem shellItem);
        void GetDisplayName(ShellItemDisplayName displayName, out nint name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem shellItem, uint hint, out int order);
    }

    /// <summary>
    /// Display-name kind passed to IShellItem.GetDisplayName. Only the file-system path form is
    /// declared, which is the form PickFolder returns for normalizing and saving.
    /// </summary>
    private enum ShellItemDisplayName : uint
    {
        FileSystemPath = 0x80058000
    }

    /// <summary>
    /// Sets the time zone combo box source once, here, so later renders only change its
    /// SelectedItem. Session subscriptions wait for Loaded and are removed on Unloaded, so the page
    /// listens only while it is loaded.
    /// </summary>
    public ServicesPage()
    {
        InitializeComponent();

        if (ApprovedTimeZoneComboBox is not null)
        {
            ApprovedTimeZoneComboBox.ItemsSource = _timeZoneOptions;
        }

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Points both session events at the same renderer, then draws the page from the current state.
    /// Any exception is swallowed, which can leave the page partly drawn or not subscribed.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            App.Instance.Session.StateChanged += OnSessionStateChanged;
            App.Instance.Session.RepairProgressChanged += OnSessionStateChanged;
            RenderAll();
        }
        catch (Exception)
        {
            // Swallow; don't crash the UI.
        }
    }

    /// <summary>
    /// Removes the handlers added in OnLoaded. Each Loaded adds one subscription per event, so
    /// these removals stop repeated load and unload cycles from stacking duplicate handlers.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        App.Instance.Session.StateChanged -= OnSessionStateChanged;
        App.Instance.Session.RepairProgressChanged -= OnSessionStateChanged;
    }

    /// <summary>
    /// Every toggle handler below follows this pattern. It skips while _isRendering so
    /// configuration being pushed into controls is not echoed back, skips when the control is
    /// absent, then sends the new value to the session. This one also shows or hides the details
    /// panel at once instead of waiting for the next render.
    /// </summary>
    private void OnTamperToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;
        if (MasterTamperToggle is null || TamperDetailsPanel is null) return;

        var isOn = MasterTamperToggle.IsOn;
        App.Instance.Session.SetTamperProofingEnabled(isOn);
        TamperDetailsPanel.Visibility = isOn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnChildAdminPreventionToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;
        if (ChildAdminPreventionToggle is null) return;

        App.Instance.Session.SetChildAdminPreventionEnabled(ChildAdminPreventionToggle.IsOn);
    }

    private void OnHighRiskExecutableBlockToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;
        if (HighRiskExecutableBlockToggle is null) return;

        App.Instance.Session.SetChildHighRiskExecutableBlockEnabled(HighRiskExecutableBlockToggle.IsOn);
    }

    private void OnBrowserLimitToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;
        if (BrowserLimitToggle is null) return;

        App.Instance.Session.SetChildBrowserLimitEnabled(BrowserLimitToggle.IsOn);
        // Updates the checkboxes' enabled state right away from the toggle, without waiting for a
        // session re-render.
        UpdateBrowserLimitPanelState();
    }

    /// <summary>
    /// Sends the full set built from both checkboxes, not just the one that changed, so the session
    /// always gets the complete list. With both boxes unchecked, that is an empty list.
    /// </summary>
    private void OnAllowedBrowserChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;

        App.Instance.Session.SetChildAllowedBrowserIds(GetSelectedAllowedBrowserIds());
    }

    private void OnUnknownPathExecutableBlockToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;
        if (UnknownPathExecutableBlockToggle is null) return;

        App.Instance.Session.SetChildUnknownPathExecutableBlockEnabled(UnknownPathExecutableBlockToggle.IsOn);
        UpdateAllowedExecutablePathsPanelState();
    }

    private void OnServiceAutoStartEnforcementToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;
        if (ServiceAutoStartEnforcementToggle is null) return;

        App.Instance.Session.SetServiceAutoStartEnforcementEnabled(ServiceAutoStartEnforcementToggle.IsOn);
    }

    private void OnSystemIntegrityAutoRepairToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;
        if (SystemIntegrityAutoRepairToggle is null) return;

        App.Instance.Session.SetSystemIntegrityAutoRepairEnabled(SystemIntegrityAutoRepairToggle.IsOn);
    }

    private void OnSystemTimeSafeguardToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;
        if (SystemTimeSafeguardToggle is null) return;

        App.Instance.Session.SetSystemTimeSafeguardEnabled(SystemTimeSafeguardToggle.IsOn);
    }

    /// <summary>
    /// Saves the combo box choice as the approved time zone, then switches the safeguard on, in
    /// that order. With no selection, GetSelectedTimeZoneId returns an empty string and nothing is
    /// saved or enabled.
    /// </summary>
    private void OnUpdateSelectedTimeZoneClick(object sender, RoutedEventArgs e)
    {
        if (_isRendering) return;

        var selectedTimeZoneId = GetSelectedTimeZoneId();
        if (string.IsNullOrWhiteSpace(selectedTimeZoneId))
        {
            return;
        }

        App.Instance.Session.SetApprovedTimeZoneId(selectedTimeZoneId);
        App.Instance.Session.SetSystemTimeSafeguardEnabled(true);
    }

    /// <summary>
    /// Session events may be raised off the UI thread. In that case RenderAll is queued on the
    /// page's DispatcherQueue and this call returns at once; if TryEnqueue returns false, no render
    /// happens for that event.
    /// </summary>
    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(RenderAll);
            return;
        }

        RenderAll();
    }

    /// <summary>
    /// Draws configuration first, then both path lists, then the report area. Only Render catches
    /// its own exceptions, so a throw in the first two steps reaches the caller; OnLoaded swallows
    /// it, but the event path does not.
    /// </summary>
    private void RenderAll()
    {
        RenderConfigurationControls();
        RenderAllowedExecutablePaths();
        Render();
    }

    /// <summary>
    /// Reads the configuration once and applies it to each bound control. Each control is
    /// null-checked on its own, so a layout without some of them still renders the rest.
    /// </summary>
    private void RenderConfigurationControls()
    {
        var config = App.Instance.Session.Configuration;
        try
        {
            // Set before any IsOn or IsChecked assignment, because those assignments can raise the
            // Toggled and Checked handlers. The handlers must see the flag in order to skip
            // writing back.
            _isRendering = true;
            if (MasterTamperToggle is not null) MasterTamperToggle.IsOn = config.IsTamperProofingEnabled;
            if (ChildAdminPreventionToggle is not null) ChildAdminPreventionToggle.IsOn = config.IsChildAdminPreventionEnabled;
            if (HighRiskExecutableBlockToggle is not null) HighRiskExecutableBlockToggle.IsOn = config.IsChildHighRiskExecutableBlockEnabled;
            if (BrowserLimitToggle is not null) BrowserLimitToggle.IsOn = config.IsChildBrowserLimitEnabled;
            // Browser ids are matched case-insensitively, so a stored "Chrome" still checks the
            // box. GetSelectedAllowedBrowserIds writes them back in lowercase.
            if (AllowChromeBrowserCheckBox is not null) AllowChromeBrowserCheckBox.IsChecked = config.ChildAllowedBrowserIds.Contains("chrome", StringComparer.OrdinalIgnoreCase);
            if (AllowBraveBrowserCheckBox is not null) AllowBraveBrowserCheckBox.IsChecked = config.ChildAllowedBrowserIds.Contains("brave", StringComparer.OrdinalIgnoreCase);
            if (UnknownPathExecutableBlockToggle is not null) UnknownPathExecutableBlockToggle.IsOn = config.IsChildUnknownPathExecutableBlockEnabled;
            if (ServiceAutoStartEnforcementToggle is not null) ServiceAutoStartEnforcementToggle.IsOn = config.IsServiceAutoStartEnforcementEnabled;
            if (SystemIntegrityAutoRepairToggle is not null) SystemIntegrityAutoRepairToggle.IsOn = config.IsSystemIntegrityAutoRepairEnabled;
            if (SystemTimeSafeguardToggle is not null) SystemTimeSafeguardToggle.IsOn = config.IsSystemTimeSafeguardEnabled;
            if (TamperDetailsPanel is not null)
            {
                TamperDetailsPanel.Visibility = config.IsTamperProofingEnabled ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        finally
        {
            // Cleared in a finally so that an exception during the assignments cannot leave the
            // handlers muted for the rest of the page's life.
            _isRendering = false;
        }
        // These run after the flag is cleared. They change only enabled state, opacity, text and
        // combo selection, which none of this page's toggle or checkbox handlers react to.
        UpdateAllowedExecutablePathsPanelState();
        UpdateBrowserLimitPanelState();
        RenderTimeSafeguardState(config);
    }

    /// <summary>
    /// Shows the current Windows time zone and the approved one. It keeps the combo box on the
    /// approved zone, or on the current zone when none has been approved.
    /// </summary>
    private void RenderTimeSafeguardState(KeeperConfigurationState config)
    {
        if (CurrentTimeZoneText is not null)
        {
            CurrentTimeZoneText.Text = $"Current Windows timezone: {config.CurrentTimeZoneDisplayName}";
        }

        if (ApprovedTimeZoneText is not null)
        {
            ApprovedTimeZoneText.Text = string.IsNullOrWhiteSpace(config.ApprovedTimeZoneId)
                ? "Timezone not set. Select the timezone the parent expects, even if Windows currently shows something else."
                : $"Selected timezone: {KeeperTimeZoneOptions.GetDisplayName(_timeZoneOptions, config.ApprovedTimeZoneId)}";
        }

        if (ApprovedTimeZoneComboBox is not null)
        {
            // Example: an empty ApprovedTimeZoneId with CurrentTimeZoneId "X" selects the option
            // whose Id is "X". Once a parent approves "Y", the box follows "Y" even while Windows
            // still reports "X".
            var selectedTimeZoneId = string.IsNullOrWhiteSpace(config.ApprovedTimeZoneId)
                ? config.CurrentTimeZoneId
                : config.ApprovedTimeZoneId;

            var match = KeeperTimeZoneOptions.FindById(_timeZoneOptions, selectedTimeZoneId);
            // SelectedItem is assigned only when FindById found an option and that option differs
            // from the current item. An id with no matching option leaves the current pick
            // untouched.
            if (match is not null && ApprovedTimeZoneComboBox.SelectedItem != match)
            {
                ApprovedTimeZoneComboBox.SelectedItem = match;
            }
        }
    }

    /// <summary>
    /// Returns an empty string when nothing is selected or the item is not a KeeperTimeZoneOption;
    /// OnUpdateSelectedTimeZoneClick treats that as no choice.
    /// </summary>
    private string GetSelectedTimeZoneId()
        => (ApprovedTimeZoneComboBox?.SelectedItem as KeeperTimeZoneOption)?.Id ?? string.Empty;

    /// <summary>
    /// Builds the allowed browser ids from the checkboxes in a fixed order, chrome then brave,
    /// using the same ids that RenderConfigurationControls looks for. An unchecked or indeterminate
    /// box adds nothing.
    /// </summary>
    private IReadOnlyList<string> GetSelectedAllowedBrowserIds()
    {
        var selected = new List<string>();
        if (AllowChromeBrowserCheckBox?.IsChecked == true)
        {
            selected.Add("chrome");
        }

        if (AllowBraveBrowserCheckBox?.IsChecked == true)
        {
            selected.Add("brave");
        }

        return selected;
    }

    /// <summary>
    /// Greys out the browser choices while the limit toggle is off, with opacity 0.55 and disabled
    /// checkboxes. Their checked values are not cleared.
    /// </summary>
    private void UpdateBrowserLimitPanelState()
    {
        var isEnabled = BrowserLimitToggle?.IsOn == true;
        if (AllowedBrowsersPanel is not null)
        {
            AllowedBrowsersPanel.Opacity = isEnabled ? 1 : 0.55;
        }

        if (AllowChromeBrowserCheckBox is not null)
        {
            AllowChromeBrowserCheckBox.IsEnabled = isEnabled;
        }

        if (AllowBraveBrowserCheckBox is not null)
        {
            AllowBraveBrowserCheckBox.IsEnabled = isEnabled;
        }
    }

    /// <summary>
    /// Rebuilds both custom path lists from the session configuration. If either list control is
    /// absent, nothing in this part of the page is updated, including the default list and the
    /// error bar.
    /// </summary>
    private void RenderAllowedExecutablePaths()
    {
        if (AllowedExecutablePathsList is null || BlockedExecutablePathsList is null)
        {
            return;
        }

        if (DefaultAllowedExecutablePathsTextBox is not null)
        {
            // Shows the built-in allowed paths one per line. These are kept apart from the two
            // editable lists.
            DefaultAllowedExecutablePathsTextBox.Text = string.Join(Environment.NewLine, ChildProcessExecutionPolicy.GetDefaultAllowedExecutablePaths());
        }

        // The blocked list is drawn before the allowed list, and each keeps its own selection by
        // path. The toolbar buttons are then set from whichever selections survived.
        RenderPathList(BlockedExecutablePathsList, NoCustomBlockedExecutablePathsText, GetCustomBlockedExecutablePaths());
        RenderPathList(AllowedExecutablePathsList, NoCustomAllowedExecutablePathsText, GetCustomAllowedExecutablePaths());
        UpdateAllowedExecutablePathToolbarState();
        RenderExecutablePathSaveError();
    }

    private void RenderExecutablePathSaveError()
    {
        if (ExecutablePathSaveErrorInfoBar is null)
        {
            return;
        }

        var error = App.Instance.Session.LastExecutablePathSaveError;
        // The bar opens only for a non-blank LastExecutablePathSaveError; otherwise it is closed
        // and its message is cleared.
        ExecutablePathSaveErrorInfoBar.IsOpen = !string.IsNullOrWhiteSpace(error);
        ExecutablePathSaveErrorInfoBar.Message = string.IsNullOrWhiteSpace(error)
            ? string.Empty
            : $"Could not save executable path rules: {error} Run SolleTor Keeper as administrator and try again.";
    }

    /// <summary>
    /// Replaces the list's items with fresh view models while keeping the previously selected path
    /// selected. Example: with "C:\Tools" selected and the new list holding "c:\tools", the
    /// case-insensitive match reselects it. If the path is gone, or nothing was selected,
    /// SelectedItem becomes null.
    /// </summary>
    private static void RenderPathList(ListView list, TextBlock? emptyText, IReadOnlyList<string> paths)
    {
        // The path is captured before ItemsSource changes, because replacing the items drops the
        // old selection.
        var selectedPath = (list.SelectedItem as AllowedExecutablePathViewModel)?.Path ?? string.Empty;
        var views = paths
            .Select(AllowedExecutablePathViewModel.CustomPath)
            .ToList();
        list.ItemsSource = views;
        list.SelectedItem = views.FirstOrDefault(item =>
            !string.IsNullOrWhiteSpace(selectedPath) &&
            string.Equals(item.Path, selectedPath, StringComparison.OrdinalIgnoreCase));

        if (emptyText is not null)
        {
            emptyText.Visibility = views.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }


    /// <summary>
    /// When the unknown-path toggle exists, sets the path panel, both add buttons, the default list
    /// and both lists to enabled and fully opaque, then updates the edit and remove buttons.
    /// </summary>
    private void UpdateAllowedExecutablePathsPanelState()
    {
        if (UnknownPathExecutableBlockToggle is null)
        {
            return;
        }

        if (AllowedExecutablePathsPanel is not null)
        {
            AllowedExecutablePathsPanel.Opacity = 1;
        }

        if (AddAllowedExecutablePathButton is not null)
        {
            AddAllowedExecutablePathButton.IsEnabled = true;
        }

        if (AddBlockedExecutablePathButton is not null)
        {
            AddBlockedExecutablePathButton.IsEnabled = true;
        }

        if (DefaultAllowedExecutablePathsTextBox is not null)
        {
            DefaultAllowedExecutablePathsTextBox.IsEnabled = true;
            DefaultAllowedExecutablePathsTextBox.Opacity = 1;
        }

        if (AllowedExecutablePathsList is not null)
        {
            AllowedExecutablePathsList.IsEnabled = true;
        }

        if (BlockedExecutablePathsList is not null)
        {
            BlockedExecutablePathsList.IsEnabled = true;
        }

        UpdateAllowedExecutablePathToolbarState();
    }

    private void OnAllowedExecutablePathSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAllowedExecutablePathToolbarState();
    }

    private void OnBlockedExecutablePathSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAllowedExecutablePathToolbarState();
    }

    /// <summary>
    /// Edit and Remove for each list are enabled only while that list has a selected path item. The
    /// two lists are handled independently.
    /// </summary>
    private void UpdateAllowedExecutablePathToolbarState()
    {
        var hasSelectedPath = AllowedExecutablePathsList?.SelectedItem is AllowedExecutablePathViewModel;
        var hasSelectedBlockedPath = BlockedExecutablePathsList?.SelectedItem is AllowedExecutablePathViewModel;

        if (EditAllowedExecutablePathButton is not null)
        {
            EditAllowedExecutablePathButton.IsEnabled = hasSelectedPath;
        }

        if (RemoveAllowedExecutablePathButton is not null)
        {
            RemoveAllowedExecutablePathButton.IsEnabled = hasSelectedPath;
        }

        if (EditBlockedExecutablePathButton is not null)
        {
            EditBlockedExecutablePathButton.IsEnabled = hasSelectedBlockedPath;
        }

        if (RemoveBlockedExecutablePathButton is not null)
        {
            RemoveBlockedExecutablePathButton.IsEnabled = hasSelectedBlockedPath;
        }
    }

    /// <summary>
    /// Picks and normalizes a folder. If the allowed list already holds it, ignoring case, a dialog
    /// says so. Otherwise the folder is appended, saved through the session, and the new row is
    /// selected if possible.
    /// </summary>
    private async void OnAddAllowedExecutablePathClick(object sender, RoutedEventArgs e)
    {
        var selectedPath = await PickExecutableFolderAsync();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        // Copies into a mutable list. The configuration list is never changed in place here; it is
        // only replaced through SaveCustomAllowedExecutablePaths.
        var current = GetCustomAllowedExecutablePaths().ToList();
        if (current.Contains(selectedPath, StringComparer.OrdinalIgnoreCase))
        {
            await ShowDetailsDialogAsync("Path already allowed", selectedPath);
            return;
        }

        current.Add(selectedPath);
        SaveCustomAllowedExecutablePaths(current);
        // SelectAllowedExecutablePath searches the list's current ItemsSource. The new row is
        // selected only if the list has already been re-rendered with the saved path; otherwise
        // the selection is set to null.
        SelectAllowedExecutablePath(selectedPath);
    }

    /// <summary>
    /// Replaces the selected path with a newly picked folder at the same position, so the list
    /// order is kept. If the selected path is no longer in the saved configuration, the new path is
    /// appended instead.
    /// </summary>
    private async void OnEditAllowedExecutablePathClick(object sender, RoutedEventArgs e)
    {
        if (AllowedExecutablePathsList?.SelectedItem is not AllowedExecutablePathViewModel selected)
        {
            return;
        }

        var selectedPath = await PickExecutableFolderAsync();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        var updated = GetCustomAllowedExecutablePaths().ToList();
        var index = updated.FindIndex(existing => string.Equals(existing, selected.Path, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            updated[index] = selectedPath;
        }
        else
        {
            updated.Add(selectedPath);
        }

        SaveCustomAllowedExecutablePaths(updated);
        SelectAllowedExecutablePath(selectedPath);
    }

    /// <summary>
    /// Removes every entry equal to the selected path, ignoring case, so "C:\Tools" and "c:\tools"
    /// would both go. No confirmation is asked.
    /// </summary>
    private void OnRemoveAllowedExecutablePathClick(object sender, RoutedEventArgs e)
    {
        if (AllowedExecutablePathsList?.SelectedItem is not AllowedExecutablePathViewModel selected)
        {
            return;
        }

        var updated = GetCustomAllowedExecutablePaths()
            .Where(path => !string.Equals(path, selected.Path, StringComparison.OrdinalIgnoreCase))
            .ToList();
        SaveCustomAllowedExecutablePaths(updated);
    }

    /// <summary>
    /// Same flow as adding an allowed path, but against the blocked list and with its own duplicate
    /// message.
    /// </summary>
    private async void OnAddBlockedExecutablePathClick(object sender, RoutedEventArgs e)
    {
        var selectedPath = await PickExecutableFolderAsync();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        var current = GetCustomBlockedExecutablePaths().ToList();
        if (current.Contains(selectedPath, StringComparer.OrdinalIgnoreCase))
        {
            await ShowDetailsDialogAsync("Path already blocked", selectedPath);
            return;
        }

        current.Add(selectedPath);
        SaveCustomBlockedExecutablePaths(current);
        SelectBlockedExecutablePath(selectedPath);
    }

    /// <summary>
    /// Same replace-in-place rule as editing an allowed path, applied to the blocked list.
    /// </summary>
    private async void OnEditBlockedExecutablePathClick(object sender, RoutedEventArgs e)
    {
        if (BlockedExecutablePathsList?.SelectedItem is not AllowedExecutablePathViewModel selected)
        {
            return;
        }

        var selectedPath = await PickExecutableFolderAsync();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        var updated = GetCustomBlockedExecutablePaths().ToList();
        var index = updated.FindIndex(existing => string.Equals(existing, selected.Path, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            updated[index] = selectedPath;
        }
        else
        {
            updated.Add(selectedPath);
        }

        SaveCustomBlockedExecutablePaths(updated);
        SelectBlockedExecutablePath(selectedPath);
    }

    private void OnRemoveBlockedExecutablePathClick(object sender, RoutedEventArgs e)
    {
        if (BlockedExecutablePathsList?.SelectedItem is not AllowedExecutablePathViewModel selected)
        {
            return;
        }

        var updated = GetCustomBlockedExecutablePaths()
            .Where(path => !string.Equals(path, selected.Path, StringComparison.OrdinalIgnoreCase))
            .ToList();
        SaveCustomBlockedExecutablePaths(updated);
    }

    /// <summary>
    /// Selects the row whose path matches, ignoring case, among the list's current items, then
    /// updates the toolbar. It does nothing if the ItemsSource is not a sequence of path view
    /// models.
    /// </summary>
    private void SelectAllowedExecutablePath(string path)
    {
        if (AllowedExecutablePathsList?.ItemsSource is not IEnumerable<AllowedExecutablePathViewModel> views)
        {
            return;
        }

        AllowedExecutablePathsList.SelectedItem = views.FirstOrDefault(item =>
            string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        UpdateAllowedExecutablePathToolbarState();
    }

    private void SelectBlockedExecutablePath(string path)
    {
        if (BlockedExecutablePathsList?.ItemsSource is not IEnumerable<AllowedExecutablePathViewModel> views)
        {
            return;
        }

        BlockedExecutablePathsList.SelectedItem = views.FirstOrDefault(item =>
            string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        UpdateAllowedExecutablePathToolbarState();
    }

    /// <summary>
    /// Returns a normalized folder path or null. A caught picker failure, or a path that normalizes
    /// to blank, shows a dialog before returning null; a cancelled picker returns null silently.
    /// </summary>
    private async Task<string?> PickExecutableFolderAsync()
    {
        string? selectedPath;
        try
        {
            // The main window's handle makes the dialog owned by that window and modal to it. The
            // title is the same for allowed and blocked paths.
            selectedPath = NativeFolderPicker.PickFolder(
                WindowNative.GetWindowHandle(App.Instance.MainWindow),
                "Select a trusted folder");
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            await ShowDetailsDialogAsync("Folder picker failed", ex.Message);
            return null;
        }

        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return null;
        }

        // NormalizeExecutablePath decides the stored form. The duplicate checks in the add
        // handlers compare against this normalized value, not against the raw picker output.
        var normalized = ChildProcessExecutionPolicy.NormalizeExecutablePath(selectedPath);

        if (string.IsNullOrWhiteSpace(normalized))
        {
            await ShowDetailsDialogAsync("Path not saved", "Select a fully qualified folder path.");
            return null;
        }

        return normalized;
    }

    /// <summary>
    /// Read fresh from the session configuration on each call rather than from the list controls,
    /// so edits start from the saved state.
    /// </summary>
    private static IReadOnlyList<string> GetCustomAllowedExecutablePaths()
    {
        return App.Instance.Session.Configuration.CustomAllowedExecutablePaths;
    }

    private static IReadOnlyList<string> GetCustomBlockedExecutablePaths()
    {
        return App.Instance.Session.Configuration.CustomBlockedExecutablePaths;
    }

    /// <summary>
    /// The session setter is the only write path on this page. Any error text it leaves is read
    /// back by RenderExecutablePathSaveError on the next render.
    /// </summary>
    private void SaveCustomAllowedExecutablePaths(IEnumerable<string> paths)
    {
        App.Instance.Session.SetCustomAllowedExecutablePaths(paths);
    }

    private void SaveCustomBlockedExecutablePaths(IEnumerable<string> paths)
    {
        App.Instance.Session.SetCustomBlockedExecutablePaths(paths);
    }

    /// <summary>
    /// Draws the service and Family Safety area from session.CurrentReport. Without a report, each
    /// row is reset to a neutral placeholder, the repair links are hidden and both lists are
    /// emptied. With a report, each row gets a tone and text from the snapshot. Any exception is
    /// swallowed, which leaves the area partly updated instead of stopping the page.
    /// </summary>
    private void Render()
    {
        try
        {
            var session = App.Instance.Session;
            var report = session.CurrentReport;

            // The repair banner is drawn before the report check, so it updates even when no
            // report exists yet.
            RenderRepairStatus(session);

            if (report is null)
            {
                SetRepairPlanLinkVisibility(MonitorServiceRepairPlanLink, false);
                SetRepairPlanLinkVisibility(ProtectionServiceRepairPlanLink, false);
                SetRepairPlanLinkVisibility(WindowsRecordsRepairPlanLink, false);
                SetRepairPlanLinkVisibility(CompanionServiceRepairPlanLink, false);
                SetRepairPlanLinkVisibility(BaselineRecordsRepairPlanLink, false);
                if (MonitorServiceStateIcon is not null && MonitorServiceStateText is not null)
                {
                    KeeperVisuals.ApplyStatus(
                        MonitorServiceStateIcon,
                        MonitorServiceStateText,
                        KeeperStatusTone.Neutral,
                        "No SolleTor Keeper Service review yet.");
                }
                if (MonitorServiceDetailText is not null)
                {
                    MonitorServiceDetailText.Text = string.Empty;
                }
                if (ServiceStateIcon is not null && ServiceStateText is not null)
                {
                    KeeperVisuals.ApplyStatus(
                        ServiceStateIcon,
                        ServiceStateText,
                        KeeperStatusTone.Neutral,
                        "No Windows Family Safety service review yet.");
                }
                if (ServiceBinaryPathText is not null)
                {
                    ServiceBinaryPathText.Text = string.Empty;
                }
                if (DiagnosticsStateIcon is not null && DiagnosticsStateText is not null)
                {
                    KeeperVisuals.ApplyStatus(
                        DiagnosticsStateIcon,
                        DiagnosticsStateText,
                        KeeperStatusTone.Neutral,
                        "Windows records have not been reviewed yet.");
                }
                if (ServiceRegistryStateIcon is not null && ServiceRegistryStateText is not null)
                {
                    KeeperVisuals.ApplyStatus(
                        ServiceRegistryStateIcon,
                        ServiceRegistryStateText,
                        KeeperStatusTone.Neutral,
                        "Windows Family Safety service registry has not been reviewed yet.");
                }
                if (CoreFilesStateIcon is not null && CoreFilesStateText is not null)
                {
                    KeeperVisuals.ApplyStatus(
                        CoreFilesStateIcon,
                        CoreFilesStateText,
                        KeeperStatusTone.Neutral,
                        "Windows Family Safety core files have not been reviewed yet.");
                }
                if (UsageStateText is not null)
                {
                    UsageStateText.Text = string.Empty;
                }
                if (CompanionServiceStateIcon is not null && CompanionServiceStateText is not null)
                {
                    KeeperVisuals.ApplyStatus(
                        CompanionServiceStateIcon,
                        CompanionServiceStateText,
                        KeeperStatusTone.Neutral,
                        "No SolleTor Keeper services review yet.");
                }
                if (CompanionServiceBinaryPathText is not null)
                {
                    CompanionServiceBinaryPathText.Text = string.Empty;
                }
                if (ScheduledTasksStateIcon is not null && ScheduledTasksStateText is not null)
                {
                    KeeperVisuals.ApplyStatus(
                        ScheduledTasksStateIcon,
                        ScheduledTasksStateText,
                        KeeperStatusTone.Neutral,
                        "No scheduled task review yet.");
                }
                if (StartupEntriesStateIcon is not null && StartupEntriesStateText is not null)
                {
                    KeeperVisuals.ApplyStatus(
                        StartupEntriesStateIcon,
                        StartupEntriesStateText,
                        KeeperStatusTone.Neutral,
                        "No system file review yet.");
                }
                if (ScheduledTasksList is not null)
                {
                    ScheduledTasksList.ItemsSource = null;
                }
                if (StartupEntriesList is not null)
                {
                    StartupEntriesList.ItemsSource = null;
                }
                if (NoScheduledTasksText is not null)
                {
                    NoScheduledTasksText.Visibility = Visibility.Visible;
                }
                if (ScheduledTasksList is not null)
                {
                    ScheduledTasksList.Visibility = Visibility.Collapsed;
                }
                if (NoStartupEntriesText is not null)
                {
                    NoStartupEntriesText.Visibility = Visibility.Visible;
                }
                if (StartupEntriesList is not null)
                {
                    StartupEntriesList.Visibility = Visibility.Collapsed;
                }
                // Returning here skips the report-based rendering below, which reads
                // report.Snapshot.
                return;
            }

            var familySafety = report.Snapshot.FamilySafety;
            var monitorService = report.Snapshot.MonitorService;
            var service = familySafety.ParentalControlsService;
            var companionService = familySafety.CompanionService;
            // The monitor link stays hidden even when a report exists. The companion link appears
            // when either the keeper service area or the product service area has a repair plan.
            SetRepairPlanLinkVisibility(MonitorServiceRepairPlanLink, false);
            SetRepairPlanLinkVisibility(ProtectionServiceRepairPlanLink, session.HasRepairPlanForArea(KeeperRepairArea.ProtectionService));
            SetRepairPlanLinkVisibility(WindowsRecordsRepairPlanLink, session.HasRepairPlanForArea(KeeperRepairArea.WindowsRecords));
            SetRepairPlanLinkVisibility(CompanionServiceRepairPlanLink, session.HasRepairPlanForArea(KeeperRepairArea.KeeperService) || session.HasRepairPlanForArea(KeeperRepairArea.ProductService));
            SetRepairPlanLinkVisibility(BaselineRecordsRepairPlanLink, session.HasRepairPlanForArea(KeeperRepairArea.BaselineRecords));
            // Always builds exactly two rows, one per required path. Each path is matched,
            // ignoring case, against the snapshot's tasks. An unmatched path becomes a placeholder
            // named after its last segment, so "\Microsoft\Windows\Shell\FamilySafetyMonitor"
            // gives "FamilySafetyMonitor", with State "Missing" and IsEnabled false; IsTaskBroken
            // then marks it BROKEN. Snapshot tasks at other paths get no row.
            var tasks = RequiredFamilySafetyTaskPaths
                .Select(path => familySafety.ScheduledTasks.FirstOrDefault(task => string.Equals(task.Path, path, StringComparison.OrdinalIgnoreCase)) ?? new ScheduledTaskInfo
                {
                    Name = path.Split('\\', StringSplitOptions.RemoveEmptyEntries).Last(),
                    Path = path,
                    IsEnabled = false,
                    State = "Missing",
                    RunAsUser = "Unavailable",
                    CommandLine = "Unavailable"
                })
                .Select(task => new KeeperScheduledTaskViewModel
                {
                    Name = task.Name,
                    Path = task.Path,
                    IsEnabled = task.IsEnabled,
                    State = task.State,
                    RunAsUser = task.RunAsUser,
                    CommandLine = task.CommandLine,
                    IsSuspicious = IsTaskBroken(task),
                    RiskLabel = IsTaskBroken(task) ? "BROKEN" : "OK",
                    RiskText = BuildTaskRiskText(task),
                    DetailText = BuildScheduledTaskDetailText(task),
                    AccentBrush = KeeperVisuals.GetPersistenceBrush(IsTaskBroken(task))
                })
                .ToList();
            // Builds one row per system file in the snapshot, in snapshot order. A file that does
            // not exist is flagged MISSING and drawn with the warning accent. A present file shows
            // its version, or "Unavailable" when no version is known, together with its local
            // last-write time in short "g" format.
            var startupEntries = familySafety.SystemFiles
                .Select(file => new KeeperStartupEntryViewModel
                {
                    Name = file.Name,
                    Source = file.Path,
                    CommandLine = file.Exists
                        ? $"Version: {file.Version ?? "Unavailable"} | Last write: {file.LastWriteUtc?.LocalDateTime:g}"
                        : "Missing",
                    IsSuspicious = !file.Exists,
                    RiskLabel = file.Exists ? "OK" : "MISSING",
                    RiskText = file.Exists
                        ? "Windows Family Safety binary is present in System32."
                        : "Windows Family Safety binary is missing from System32.",
                    DetailText = BuildSystemFileDetailText(file),
                    AccentBrush = KeeperVisuals.GetPersistenceBrush(!file.Exists)
                })
                .ToList();

            if (MonitorServiceStateIcon is not null && MonitorServiceStateText is not null)
            {
                KeeperVisuals.ApplyStatus(
                    MonitorServiceStateIcon,
                    MonitorServiceStateText,
                    GetKeeperServiceTone(monitorService),
                    BuildMonitorServiceStatusText(monitorService));
            }

            if (MonitorServiceDetailText is not null)
            {
                MonitorServiceDetailText.Text = BuildMonitorServiceDetailText(monitorService);
            }

            if (ServiceStateIcon is not null && ServiceStateText is not null)
            {
                KeeperVisuals.ApplyStatus(
                    ServiceStateIcon,
                    ServiceStateText,
                    GetFamilySafetyServiceTone(service),
                    BuildFamilySafetyServiceStatusText(service));
            }

            if (ServiceBinaryPathText is not null)
            {
                // Shows the raw registered host path, or a placeholder sentence when it is blank.
                ServiceBinaryPathText.Text = string.IsNullOrWhiteSpace(service.BinaryPath)
                    ? "No service host path is available yet."
                    : service.BinaryPath;
            }

            if (CompanionServiceStateIcon is not null && CompanionServiceStateText is not null)
            {
                KeeperVisuals.ApplyStatus(
                    CompanionServiceStateIcon,
                    CompanionServiceStateText,
                    GetKeeperServicesTone(monitorService, companionService),
                    BuildKeeperServicesStatusText(monitorService, companionService));
            }

            if (CompanionServiceBinaryPathText is not null)
            {
                CompanionServiceBinaryPathText.Text = BuildKeeperServicesDetailText(monitorService, companionService);
            }

            if (DiagnosticsStateIcon is not null && DiagnosticsStateText is not null)
            {
                // Success or Warning depends only on whether the registry key exists; the text
                // names the key path in both cases.
                KeeperVisuals.ApplyStatus(
                    DiagnosticsStateIcon,
                    DiagnosticsStateText,
                    familySafety.ParentalControlsRegistryKeyExists ? KeeperStatusTone.Success : KeeperStatusTone.Warning,
                    familySafety.ParentalControlsRegistryKeyExists
                        ? $"Windows Family Safety record present at {familySafety.ParentalControlsRegistryKeyPath}"
                        : $"Windows Family Safety record missing at {familySafety.ParentalControlsRegistryKeyPath}");
            }

            if (ServiceRegistryStateIcon is not null && ServiceRegistryStateText is not null)
            {
                KeeperVisuals.ApplyStatus(
                    ServiceRegistryStateIcon,
                    ServiceRegistryStateText,
                    familySafety.ParentalControlsServiceRegistryKeyExists ? KeeperStatusTone.Success : KeeperStatusTone.Warning,
                    BuildFamilySafetyServiceRegistryStatusText(familySafety));
            }

            if (CoreFilesStateIcon is not null && CoreFilesStateText is not null)
            {
                // Example: three files with one absent gives Warning and "1 ... missing". All
                // three present gives Success and "3/3 ... present".
                var fileMissingCount = familySafety.SystemFiles.Count(file => !file.Exists);
                KeeperVisuals.ApplyStatus(
                    CoreFilesStateIcon,
                    CoreFilesStateText,
                    fileMissingCount == 0 ? KeeperStatusTone.Success : KeeperStatusTone.Warning,
                    fileMissingCount == 0
                        ? $"{familySafety.SystemFiles.Count(file => file.Exists)}/{familySafety.SystemFiles.Count} Windows Family Safety core system file(s) present."
                        : $"{fileMissingCount} Windows Family Safety core system file(s) missing.");
            }

            if (UsageStateText is not null)
            {
                UsageStateText.Text = string.IsNullOrWhiteSpace(familySafety.ParentalControlsServiceDllPath)
                    ? "Windows Family Safety service library value is unavailable."
                    : $"Windows Family Safety service library: {familySafety.ParentalControlsServiceDllPath}";
            }

            if (ScheduledTasksStateIcon is not null && ScheduledTasksStateText is not null)
            {
                // A broken task sets the Neutral tone. The numerator is the snapshot's full
                // ScheduledTasks count and the denominator is the number of required paths, which
                // is two.
                KeeperVisuals.ApplyStatus(
                    ScheduledTasksStateIcon,
                    ScheduledTasksStateText,
                    tasks.Any(task => task.IsSuspicious)
                        ? KeeperStatusTone.Neutral
                        : KeeperStatusTone.Success,
                    $"{familySafety.ScheduledTasks.Count}/{RequiredFamilySafetyTaskPaths.Length} Windows Family Safety scheduled task(s) found.");
            }

            if (StartupEntriesStateIcon is not null && StartupEntriesStateText is not null)
            {
                KeeperVisuals.ApplyStatus(
                    StartupEntriesStateIcon,
                    StartupEntriesStateText,
                    startupEntries.Any(file => file.IsSuspicious)
                        ? KeeperStatusTone.Warning
                        : KeeperStatusTone.Success,
                    $"{familySafety.SystemFiles.Count(file => file.Exists)}/{familySafety.SystemFiles.Count} Windows Family Safety system file(s) present.");
            }

            if (ScheduledTasksList is not null)
            {
                ScheduledTasksList.ItemsSource = tasks;
            }

            if (StartupEntriesList is not null)
            {
                StartupEntriesList.ItemsSource = startupEntries;
            }

            if (NoScheduledTasksText is not null)
            {
                NoScheduledTasksText.Visibility = tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (ScheduledTasksList is not null)
            {
                ScheduledTasksList.Visibility = tasks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            if (NoStartupEntriesText is not null)
            {
                NoStartupEntriesText.Visibility = startupEntries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            if (StartupEntriesList is not null)
            {
                StartupEntriesList.Visibility = startupEntries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        catch (Exception)
        {
            // Swallow; don't crash the UI.
        }
    }

    /// <summary>
    /// Accepts a null link so that callers can pass optional controls directly.
    /// </summary>
    private static void SetRepairPlanLinkVisibility(HyperlinkButton? link, bool isVisible)
    {
        if (link is not null)
        {
            link.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A repair in progress takes priority, then the last repair result; otherwise the banner is
    /// closed. Example: while a repair titled "T" is applying and the progress text is blank, the
    /// message reads "Running T...".
    /// </summary>
    private void RenderRepairStatus(KeeperSession session)
    {
        if (ServiceRepairStatusInfoBar is null)
        {
            return;
        }

        if (session.IsApplyingRepair)
        {
            ServiceRepairStatusInfoBar.IsOpen = true;
            ServiceRepairStatusInfoBar.Severity = InfoBarSeverity.Informational;
            ServiceRepairStatusInfoBar.Message = string.IsNullOrWhiteSpace(session.RepairProgressText)
                ? $"Running {session.ApplyingRepairTitle}..."
                : session.RepairProgressText;
            return;
        }

        if (session.LastRepairResult is not null)
        {
            ServiceRepairStatusInfoBar.IsOpen = true;
            ServiceRepairStatusInfoBar.Severity = session.LastRepairResult.Succeeded
                ? InfoBarSeverity.Success
                : InfoBarSeverity.Error;
            ServiceRepairStatusInfoBar.Message = session.LastRepairResult.Message;
            return;
        }

        ServiceRepairStatusInfoBar.IsOpen = false;
        ServiceRepairStatusInfoBar.Message = string.Empty;
    }

    /// <summary>
    /// Moves to the repair section only when the main window hosts a Frame that shows a ShellPage.
    /// With any other window content, the click does nothing.
    /// </summary>
    private void OnOpenRepairPlanClick(object sender, RoutedEventArgs e)
    {
        if (App.Instance.MainWindow.Content is Frame frame && frame.Content is ShellPage shellPage)
        {
            shellPage.SelectMenuItem("repair");
        }
    }

    /// <summary>
    /// A task counts as broken when its State is "Missing" (either the placeholder from Render or a
    /// snapshot state with that text) or when it is disabled. A task that is present and enabled is
    /// fine whatever its other state text.
    /// </summary>
    private static bool IsTaskBroken(ScheduledTaskInfo task)
        => string.Equals(task.State, "Missing", StringComparison.OrdinalIgnoreCase)
           || !task.IsEnabled;

    /// <summary>
    /// Returns Neutral for every snapshot; the status text, not the tone, carries this service's
    /// state.
    /// </summary>
    private static KeeperStatusTone GetFamilySafetyServiceTone(ServiceSnapshot service)
    {
        return KeeperStatusTone.Neutral;
    }

    /// <summary>
    /// Returns Warning if the keeper service is not installed or its Status is not "Running". Start
    /// mode plays no part here, unlike in GetKeeperServicesTone.
    /// </summary>
    private static KeeperStatusTone GetKeeperServiceTone(ServiceSnapshot service)
    {
        if (!service.IsInstalled || !IsServiceRunning(service))
        {
            return KeeperStatusTone.Warning;
        }

        return KeeperStatusTone.Success;
    }

    /// <summary>
    /// Both keeper services must be installed and running, and only the monitor service must also
    /// have an automatic start mode. Example: a running monitor service with a "Manual" start mode
    /// gives Warning even though both services run.
    /// </summary>
    private static KeeperStatusTone GetKeeperServicesTone(ServiceSnapshot monitorService, ServiceSnapshot companionService)
    {
        if (!IsKeeperServiceReady(monitorService, requireAutomaticStartup: true) ||
            !IsKeeperServiceReady(companionService, requireAutomaticStartup: false))
        {
            return KeeperStatusTone.Warning;
        }

        return KeeperStatusTone.Success;
    }

    /// <summary>
    /// Uses exactly the same condition as GetKeeperServicesTone, so the text and the tone agree.
    /// Change the two together.
    /// </summary>
    private static string BuildKeeperServicesStatusText(ServiceSnapshot monitorService, ServiceSnapshot companionService)
    {
        if (!IsKeeperServiceReady(monitorService, requireAutomaticStartup: true) ||
            !IsKeeperServiceReady(companionService, requireAutomaticStartup: false))
        {
            return "SolleTor Keeper services need attention.";
        }

        return "SolleTor Keeper services are running.";
    }

    /// <summary>
    /// Joins two lines with a newline: the main service line with its startup mode, and the
    /// companion service line without it.
    /// </summary>
    private static string BuildKeeperServicesDetailText(ServiceSnapshot monitorService, ServiceSnapshot companionService)
    {
        return string.Join(
            Environment.NewLine,
            BuildKeeperServiceLine("Main service", monitorService, includeStartup: true),
            BuildKeeperServiceLine("Safety restore service", companionService, includeStartup: false));
    }

    /// <summary>
    /// Example: installed, Status "Stopped", StartMode "Auto" and includeStartup gives "Main
    /// service: stopped; startup: Auto.". A null Status shows as "unknown". When the service is not
    /// installed, the result is "label: not installed." whatever includeStartup is.
    /// </summary>
    private static string BuildKeeperServiceLine(string label, ServiceSnapshot service, bool includeStartup)
    {
        if (!service.IsInstalled)
        {
            return $"{label}: not installed.";
        }

        var state = IsServiceRunning(service) ? "running" : (service.Status ?? "unknown").ToLowerInvariant();
        if (!includeStartup)
        {
            return $"{label}: {state}.";
        }

        var startup = service.StartMode ?? "unknown";
        return $"{label}: {state}; startup: {startup}.";
    }

    /// <summary>
    /// A service is ready when it is installed and its Status is "Running". When
    /// requireAutomaticStartup is true, its start mode must also be accepted by
    /// IsExpectedAutomaticStartMode.
    /// </summary>
    private static bool IsKeeperServiceReady(ServiceSnapshot service, bool requireAutomaticStartup)
    {
        return service.IsInstalled &&
               IsServiceRunning(service) &&
               (!requireAutomaticStartup || IsExpectedAutomaticStartMode(service.StartMode));
    }

    /// <summary>
    /// Checks run in this order: not installed, then start mode Disabled (even if the service
    /// runs), then running with automatic start, then running with another start mode, and
    /// otherwise the raw status. A null status or start mode shows as "Unknown".
    /// </summary>
    private static string BuildFamilySafetyServiceStatusText(ServiceSnapshot service)
    {
        if (!service.IsInstalled)
        {
            return "Windows Family Safety service is not installed. This is optional if SolleTor Keeper is your primary parental control.";
        }

        if (string.Equals(service.StartMode, "Disabled", StringComparison.OrdinalIgnoreCase))
        {
            return "Windows Family Safety service is turned off. This is optional if SolleTor Keeper is your primary parental control.";
        }

        var state = service.Status ?? "Unknown";
        var startup = service.StartMode ?? "Unknown";
        if (IsServiceRunning(service) && IsExpectedAutomaticStartMode(service.StartMode))
        {
            return $"Windows Family Safety service is running ({startup} startup). SolleTor Keeper does not require it.";
        }

        if (IsServiceRunning(service))
        {
            return $"Windows Family Safety service is running ({startup} startup). Keep it on only if you still use Windows Family Safety.";
        }

        return $"Windows Family Safety service is {state} ({startup} startup). This is optional for SolleTor Keeper.";
    }

    /// <summary>
    /// Builds one sentence about the key and appends a baseline clause chosen three ways: a
    /// baseline from the same Windows build, a baseline from another build (naming it), or no
    /// baseline. Example: key present with a baseline from build "B" that does not match gives "...
    /// present at P. Baseline is from a different Windows build: B."
    /// </summary>
    private static string BuildFamilySafetyServiceRegistryStatusText(FamilySafetySnapshot familySafety)
    {
        if (familySafety.ParentalControlsServiceRegistryKeyExists)
        {
            var baseline = familySafety.ParentalControlsServiceRegistryBaselineExists &&
                           familySafety.ParentalControlsServiceRegistryBaselineMatchesWindowsBuild
                ? $" Baseline captured for {familySafety.ParentalControlsServiceRegistryBaselineWindowsBuild}."
                : familySafety.ParentalControlsServiceRegistryBaselineExists
                    ? $" Baseline is from a different Windows build: {familySafety.ParentalControlsServiceRegistryBaselineWindowsBuild}."
                    : " No restore baseline has been captured yet.";
            return $"Windows Family Safety service registry present at {familySafety.ParentalControlsServiceRegistryKeyPath}.{baseline}";
        }

        var restorable = familySafety.ParentalControlsServiceRegistryBaselineExists &&
                         familySafety.ParentalControlsServiceRegistryBaselineMatchesWindowsBuild
            ? " A same-machine restore baseline is available."
            : familySafety.ParentalControlsServiceRegistryBaselineExists
                ? $" Captured baseline is from a different Windows build: {familySafety.ParentalControlsServiceRegistryBaselineWindowsBuild}."
                : " No same-machine restore baseline is available.";
        return $"Windows Family Safety service registry missing at {familySafety.ParentalControlsServiceRegistryKeyPath}.{restorable}";
    }

    /// <summary>
    /// Any Status other than "Running", compared without case, is shown as it is; a null Status
    /// shows as "Unknown".
    /// </summary>
    private static string BuildMonitorServiceStatusText(ServiceSnapshot service)
    {
        if (!service.IsInstalled)
        {
            return "SolleTor Keeper Service is not installed.";
        }

        var state = service.Status ?? "Unknown";
        if (!IsServiceRunning(service))
        {
            return $"SolleTor Keeper Service is {state}.";
        }

        return $"SolleTor Keeper Service is running.";
    }

    /// <summary>
    /// The executable line is added only when GetExecutableName finds a name in BinaryPath.
    /// </summary>
    private static string BuildMonitorServiceDetailText(ServiceSnapshot service)
    {
        if (!service.IsInstalled)
        {
            return "SolleTor Keeper Service is not installed yet.";
        }

        var serviceLine = $"Service: {service.ServiceName} | Startup: {service.StartMode ?? "Unknown"}";
        var executableName = GetExecutableName(service.BinaryPath);
        if (!string.IsNullOrWhiteSpace(executableName))
        {
            return $"{serviceLine}{Environment.NewLine}Executable: {executableName}";
        }

        return serviceLine;
    }

    private static string BuildKeeperServiceStatusText(ServiceSnapshot service)
    {
        if (!service.IsInstalled)
        {
            return "SolleTor Keeper RS is not installed.";
        }

        var state = service.Status ?? "Unknown";
        if (!IsServiceRunning(service))
        {
            return $"SolleTor Keeper RS is {state}.";
        }

        return $"SolleTor Keeper RS is running.";
    }

    private static string BuildKeeperServiceExecutableText(ServiceSnapshot service)
    {
        if (!service.IsInstalled)
        {
            return "SolleTor Keeper RS is not installed yet.";
        }

        var executableName = GetExecutableName(service.BinaryPath);
        if (!string.IsNullOrWhiteSpace(executableName))
        {
            return $"Service executable: {executableName}";
        }

        return "SolleTor Keeper RS executable is registered.";
    }

    /// <summary>
    /// Pulls the executable file name out of a service command line. Quoted form:
    /// "\"C:\Apps\svc.exe\" -k x" gives "svc.exe". Unquoted with ".exe": "C:\Program
    /// Files\App\svc.exe -k" is cut after the first ".exe", giving "svc.exe" despite the space.
    /// Otherwise the first space-separated token is used, so "C:\bin\tool -x" gives "tool".
    /// </summary>
    private static string GetExecutableName(string? binaryPath)
    {
        if (string.IsNullOrWhiteSpace(binaryPath))
        {
            return string.Empty;
        }

        var trimmed = binaryPath.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        if (trimmed[0] == '"')
        {
            var close = trimmed.IndexOf('"', 1);
            // close > 1 requires at least one character between the quotes. An empty or unclosed
            // quoted part falls through to the ".exe" search, where Path.GetFileName keeps only
            // the text after the last directory separator.
            if (close > 1)
            {
                return Path.GetFileName(trimmed.Substring(1, close - 1));
            }
        }

        var exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex >= 0)
        {
            return Path.GetFileName(trimmed.Substring(0, exeIndex + 4));
        }

        return Path.GetFileName(trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty);
    }

    /// <summary>
    /// The Status comparison ignores case, and a null Status never counts as running.
    /// </summary>
    private static bool IsServiceRunning(ServiceSnapshot service)
        => string.Equals(service.Status, "Running", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Three spellings are accepted, ignoring case. A null value or any other text, such as
    /// "Manual", is not treated as automatic.
    /// </summary>
    private static bool IsExpectedAutomaticStartMode(string? startMode)
        => string.Equals(startMode, "Automatic", StringComparison.OrdinalIgnoreCase)
           || string.Equals(startMode, "Auto", StringComparison.OrdinalIgnoreCase)
           || string.Equals(startMode, "Auto Start", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The "Missing" state is checked before disabled, so a placeholder row, which is also
    /// disabled, reports as missing.
    /// </summary>
    private static string BuildTaskRiskText(ScheduledTaskInfo task)
    {
        if (string.Equals(task.State, "Missing", StringComparison.OrdinalIgnoreCase))
        {
            return "Windows Family Safety scheduled task is missing.";
        }

        if (!task.IsEnabled)
        {
            return "Windows Family Safety scheduled task exists but is disabled.";
        }

        return "Windows Family Safety scheduled task is present and enabled.";
    }

    /// <summary>
    /// The button's CommandParameter must carry the row's view model; other senders or parameters
    /// are ignored.
    /// </summary>
    private async void OnViewScheduledTaskDetailsClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not KeeperScheduledTaskViewModel task)
        {
            return;
        }

        await ShowDetailsDialogAsync(task.Name, task.DetailText);
    }

    private async void OnViewStartupEntryDetailsClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not KeeperStartupEntryViewModel entry)
        {
            return;
        }

        await ShowDetailsDialogAsync(entry.Name, entry.DetailText);
    }

    /// <summary>
    /// Dialogs are attached to this page's XamlRoot.
    /// </summary>
    private async Task ShowDetailsDialogAsync(string title, string detailText)
    {
        await KeeperDialogService.ShowDetailsAsync(XamlRoot, title, detailText);
    }

    /// <summary>
    /// Produces seven lines, the last of which repeats BuildTaskRiskText, so the details dialog and
    /// the row's risk text agree.
    /// </summary>
    private static string BuildScheduledTaskDetailText(ScheduledTaskInfo task)
    {
        return string.Join(
            Environment.NewLine,
            $"Name: {task.Name}",
            $"Path: {task.Path}",
            $"Enabled: {task.IsEnabled}",
            $"State: {task.State}",
            $"Run as: {task.RunAsUser}",
            $"Command line: {task.CommandLine}",
            $"Windows Family Safety assessment: {BuildTaskRiskText(task)}");
    }

    /// <summary>
    /// A null version and a null last-write time both print "Unavailable". The time is shown as
    /// local time in short "g" format.
    /// </summary>
    private static string BuildSystemFileDetailText(FamilySafetySystemFile file)
    {
        return string.Join(
            Environment.NewLine,
            $"Name: {file.Name}",
            $"Path: {file.Path}",
            $"Exists: {file.Exists}",
            $"Version: {file.Version ?? "Unavailable"}",
            $"Last write: {file.LastWriteUtc?.LocalDateTime.ToString("g") ?? "Unavailable"}",
            $"Windows Family Safety assessment: {(file.Exists ? "Binary present." : "Binary missing.")}");
    }
}
