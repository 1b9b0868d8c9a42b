/*
 * A page that pairs this PC with a parent account using a pairing code, sends a one-off test
 * status, and switches remote reporting off, all through the app-wide KeeperRemoteClient. Render
 * rebuilds the status texts, button states and child list from settings loaded fresh on each call
 * and from the session's current report. The page subscribes to session state changes on Loaded
 * and unsubscribes on Unloaded, so it only re-renders while shown. The connect and test handlers
 * return early while _isBusy is set and do their work inside RunBusyAsync, which disables the
 * controls, turns any exception into an error status and re-renders at the end.
 */
using SolleTor.Keeper.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SolleTor.Keeper.App.Views
{
    public sealed partial class RemoteAccessPage : Page
    {
        /// <summary>
        /// Assigned by the field initializer during construction, so App.Instance must already
        /// exist before this page is created.
        /// </summary>
        private readonly KeeperRemoteClient _remoteClient = App.Instance.RemoteClient;
        /// <summary>
        /// Loaded can fire again after the page is re-shown; this flag keeps a device name the user
        /// has typed from being overwritten.
        /// </summary>
        private bool _inputsInitialized;
        /// <summary>
        /// Set and cleared only by RunBusyAsync; the click handlers and Render read it to block
        /// overlapping actions.
        /// </summary>
        private bool _isBusy;

        public RemoteAccessPage()
        {
            this.InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            App.Instance.Session.StateChanged += OnSessionStateChanged;
            InitializeInputs();
            Render();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            App.Instance.Session.StateChanged -= OnSessionStateChanged;
        }

        private void OnSessionStateChanged(object? sender, EventArgs e)
        {
            // Controls may only be touched on the page's UI thread, so a change raised elsewhere
            // queues Render on the dispatcher; the TryEnqueue result is discarded.
            if (!DispatcherQueue.HasThreadAccess)
            {
                _ = DispatcherQueue.TryEnqueue(Render);
                return;
            }

            Render();
        }

        private async void OnConnectClick(object sender, RoutedEventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            var pairingCode = PairingCodeTextBox?.Text ?? string.Empty;
            // Only dashes are removed, so "123-456" becomes "123456", while a code with inner
            // spaces keeps them and fails the check below.
            var cleanCode = pairingCode.Trim().Replace("-", "");

            // Validation runs before RunBusyAsync, so a bad code only shows a warning and the
            // controls stay enabled.
            if (cleanCode.Length != 6 || !cleanCode.All(char.IsDigit))
            {
                ShowStatus(InfoBarSeverity.Warning, "Pairing code needed", "Enter the 6-digit numeric pairing code generated in the SolleTor web portal or parent mobile app.");
                return;
            }

            await RunBusyAsync(async () =>
            {
                // If a refresh is already running this does not wait for it, and the child list
                // below is built from whatever report is current.
                await EnsureReportLoadedAsync();
                // The child list is captured once, before pairing starts, and later changes during
                // the approval wait are not picked up.
                var childAccounts = GetSelectedChildAccounts();

                var deviceName = string.IsNullOrWhiteSpace(DeviceNameTextBox?.Text)
                    ? Environment.MachineName
                    : DeviceNameTextBox.Text.Trim();

                var claimResult = await _remoteClient.ClaimPairingAsync(cleanCode, deviceName);
                ShowStatus(InfoBarSeverity.Informational, "Pairing claimed", "Waiting for parent approval on the web portal or parent app...");

                var approved = false;
                // 150 polls with a 2000 ms delay before each give a wait of at least 300 seconds,
                // plus the time each poll call takes.
                for (var attempt = 0; attempt < 150; attempt++)
                {
                    await Task.Delay(2000);
                    var statusResult = await _remoteClient.PollPairingStatusAsync(claimResult.ClaimToken, deviceName);
                    if (statusResult.IsApproved)
                    {
                        approved = true;
                        break;
                    }

                    // Approval is checked first; on expiry the handler stops without clearing the
                    // code box.
                    if (statusResult.IsExpired)
                    {
                        ShowStatus(InfoBarSeverity.Warning, "Pairing code expired", "This pairing code has expired. Please generate a new code.");
                        return;
                    }
                }

                if (!approved)
                {
                    ShowStatus(InfoBarSeverity.Warning, "Pairing timed out", "Pairing approval timed out. Please try again.");
                    return;
                }

                // The code is cleared only after approval, so on expiry, timeout or an exception
                // it stays in the box for another try.
                if (PairingCodeTextBox is not null)
                {
                    PairingCodeTextBox.Text = string.Empty;
                }

                // An exception while binding children is reported as "Remote action failed" by
                // RunBusyAsync even though the pairing itself was approved.
                if (childAccounts.Count > 0)
                {
                    var settings = KeeperRemoteClient.LoadSettings();
                    await _remoteClient.BindChildrenAsync(
                        childAccounts.Select(account => account.Sid).ToList(),
                        settings.ChildNicknames,
                        settings.ChildLinks);
                }

                ShowStatus(InfoBarSeverity.Success, "Device paired", "This PC has been paired with your parent account.");
            });
        }

        private async void OnSendTestStatusClick(object sender, RoutedEventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            await RunBusyAsync(async () =>
            {
                // A new report state holds a single healthy test event; TakeDue with a zero
                // interval pulls that event out as the payload, and the ! operator suppresses the
                // nullable warning on its result.
                var reportState = new KeeperSafeguardReportState();
                reportState.Record(new KeeperRemoteStatusReport
                {
                    EventKind = "keeper_connection_test",
                    Severity = "healthy",
                    Summary = "Keeper connection verified.",
                    Details = new Dictionary<string, string>
                    {
                        ["trigger"] = "keeper_app",
                        ["machine_name"] = Environment.MachineName
                    }
                });
                var result = await _remoteClient.ReportSafeguardAsync(reportState.TakeDue(TimeSpan.Zero)!);

                // An unsuccessful result shows a warning with the client's message, while thrown
                // exceptions end up as an error status through RunBusyAsync.
                ShowStatus(
                    result.Succeeded ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
                    result.Succeeded ? "Status sent" : "Status not sent",
                    result.Message);
            });
        }

        private async void OnDisableRemoteClick(object sender, RoutedEventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            // DefaultButton is Close, so pressing Enter cancels rather than disconnects.
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Disconnect Keeper?",
                Content = "This removes the local remote credential for the safeguard service on this computer.",
                PrimaryButtonText = "Disconnect",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };

            // Any result other than Primary, including dismissing the dialog, leaves the remote
            // setup untouched.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // Runs directly, without setting the busy flag or disabling controls; the following
            // Render refreshes the buttons from the updated settings.
            _remoteClient.DisableRemote();
            ShowStatus(InfoBarSeverity.Informational, "Keeper disconnected", "Remote reporting is off on this computer.");
            Render();
        }

        /// <summary>
        /// Callers check _isBusy before calling; the flag is set before the action starts and
        /// cleared in finally, so it is reset even when the action throws.
        /// </summary>
        private async Task RunBusyAsync(Func<Task> action)
        {
            _isBusy = true;
            SetControlsEnabled(false);

            try
            {
                await action();
            }
            catch (Exception ex)
            {
                ShowStatus(InfoBarSeverity.Error, "Remote action failed", ex.Message);
            }
            finally
            {
                _isBusy = false;
                SetControlsEnabled(true);
                // SetControlsEnabled(true) turns every button on regardless of enrollment, so
                // Render must follow to disable the test and disconnect buttons again where the
                // settings call for it.
                Render();
            }
        }

        private async Task EnsureReportLoadedAsync()
        {
            if (App.Instance.Session.CurrentReport is null && !App.Instance.Session.IsRefreshing)
            {
                await App.Instance.Session.RefreshAsync();
            }
        }

        private void InitializeInputs()
        {
            if (_inputsInitialized)
            {
                return;
            }

            // A saved device name takes precedence; a blank or whitespace one falls back to the
            // machine name.
            var settings = KeeperRemoteClient.LoadSettings();
            DeviceNameTextBox.Text = string.IsNullOrWhiteSpace(settings.DeviceName)
                ? Environment.MachineName
                : settings.DeviceName;

            _inputsInitialized = true;
        }

        private void Render()
        {
            // Settings are reloaded on every render, so values written by the client calls above
            // show up here.
            var settings = KeeperRemoteClient.LoadSettings();
            var childAccounts = GetSelectedChildAccounts();

            ConnectionStateText.Text = settings.IsEnrolled
                ? "Connected as device " + settings.DeviceId + "."
                : "Keeper is not connected to the SolleTor portal.";
            // With an empty LastReportStatus and no error the text reads "Last service report:
            // unknown at " plus the time in the short "g" date-time format of the current culture;
            // any error text is appended after a space.
            LastReportText.Text = settings.LastReportAtUtc is { } lastReportAt
                ? $"Last service report: {(string.IsNullOrWhiteSpace(settings.LastReportStatus) ? "unknown" : settings.LastReportStatus)} at {lastReportAt.LocalDateTime:g}." +
                  (string.IsNullOrWhiteSpace(settings.LastReportError) ? string.Empty : " " + settings.LastReportError)
                : "No service report has been sent yet.";

            // Sending a test needs enrollment, disconnecting needs Enabled, and connecting is
            // blocked only while busy.
            SendTestStatusButton.IsEnabled = !_isBusy && settings.IsEnrolled;
            DisableRemoteButton.IsEnabled = !_isBusy && settings.Enabled;
            ConnectButton.IsEnabled = !_isBusy;

            ChildAccountList.ItemsSource = childAccounts;
            ChildAccountsHelpText.Text = childAccounts.Count == 0
                ? "No child accounts are selected yet. Select child accounts before connecting Keeper."
                : childAccounts.Count + " child account(s) will receive Keeper status updates in the parent portal.";
        }

        /// <summary>
        /// Returns an empty list when no report is loaded; otherwise keeps enabled, non-built-in
        /// local users with a non-blank SID whose session role is WatchedChild, sorted by user name
        /// ignoring case.
        /// </summary>
        private IReadOnlyList<RemoteChildAccountViewModel> GetSelectedChildAccounts()
        {
            var currentReport = App.Instance.Session.CurrentReport;
            if (currentReport is null)
            {
                return Array.Empty<RemoteChildAccountViewModel>();
            }

            var session = App.Instance.Session;
            return currentReport.Snapshot.Accounts.LocalUsers
                .Where(account =>
                    account.IsEnabled &&
                    !account.IsBuiltIn &&
                    !string.IsNullOrWhiteSpace(account.Sid) &&
                    session.GetAccountRole(account.UserName, account.Sid) == KeeperAccountRole.WatchedChild)
                .Select(account => new RemoteChildAccountViewModel
                {
                    UserName = account.UserName,
                    Sid = account.Sid
                })
                .OrderBy(account => account.UserName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void SetControlsEnabled(bool enabled)
        {
            // Only the pairing code box is null-checked; the other controls are accessed directly.
            if (PairingCodeTextBox is not null)
            {
                PairingCodeTextBox.IsEnabled = enabled;
            }
            DeviceNameTextBox.IsEnabled = enabled;
            ConnectButton.IsEnabled = enabled;
            SendTestStatusButton.IsEnabled = enabled;
            DisableRemoteButton.IsEnabled = enabled;
        }

        private void ShowStatus(InfoBarSeverity severity, string title, string message)
        {
            StatusInfoBar.Severity = severity;
            StatusInfoBar.Title = title;
            StatusInfoBar.Message = message;
            StatusInfoBar.IsOpen = true;
        }

        /// <summary>
        /// Row type bound through ChildAccountList.ItemsSource; values are set once at creation.
        /// </summary>
        private sealed class RemoteChildAccountViewModel
        {
            public string UserName { get; init; } = string.Empty;

            public string Sid { get; init; } = string.Empty;
        }
    }
}
