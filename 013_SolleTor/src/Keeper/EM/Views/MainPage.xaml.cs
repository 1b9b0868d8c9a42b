/*
 * Shows the child their device and per-app screen-time quotas in a window and a tray icon, and
 * turns messages from the companion into alerts and requests for more time. Loaded and Unloaded
 * start and stop a runtime. A background loop keeps KeeperEmRuntime connected, with a capped
 * backoff between attempts. A one-second DispatcherQueue timer redraws so countdowns keep moving
 * between updates. The runtime hands snapshots to OnResponseReceived and alerts to ShowAsync and
 * ShowGuidanceAsync; each of these moves onto the UI thread, stores what it got in fields and
 * calls RenderCurrentState, which rebuilds every card, the tray tooltip and the grace dialog from
 * those fields. Requests for more time go over the monitor pipe on thread-pool tasks and post
 * their answers back through the dispatcher queue.
 */
using System.Diagnostics;
using SolleTor.Monitor.Contracts;
using SolleTor.Monitor.NamedPipes;
using SolleTor.Keeper.EM.Core;
using SolleTor.Keeper.EM.Models;
using SolleTor.Keeper.EM.Services;
using H.NotifyIcon;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;
using System.Reflection;
using Windows.System;
using Microsoft.UI.Xaml.Input;

namespace SolleTor.Keeper.EM.Views;

public sealed partial class MainPage : Page, IKeeperEmAlertSink
{
    /// <summary>
    /// ShowAsync uses this as the popup's lifetime when the toast falls back to the window popup.
    /// Guidance popups pass their own 20 seconds instead.
    /// </summary>
    private static readonly TimeSpan AlertPopupFallbackDuration = TimeSpan.FromSeconds(30);

    private readonly ObservableCollection<ActivityEventViewModel> _recentEvents = [];
    /// <summary>
    /// The four bucket collections are bound to the four app lists in the constructor.
    /// UpdateAppsCard keeps each view model in at most one of them at a time, so a row never shows
    /// in two sections.
    /// </summary>
    private readonly ObservableCollection<AppQuotaItemViewModel> _activeApps = new();
    private readonly ObservableCollection<AppQuotaItemViewModel> _limitedApps = new();
    private readonly ObservableCollection<AppQuotaItemViewModel> _usedApps = new();
    private readonly ObservableCollection<AppQuotaItemViewModel> _blockedApps = new();
    /// <summary>
    /// Expansion state is keyed by tracking key, case-insensitively, so it outlives a pruned and
    /// recreated view model. Seeding it with "group:games" makes that group's sub-list start
    /// expanded the first time its row is built.
    /// </summary>
    private readonly HashSet<string> _expandedItemKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "group:games" };
    /// <summary>
    /// Caches one view model per tracking key, so each response updates existing rows in place
    /// instead of rebuilding the lists. Keys that stop arriving are pruned at the end of
    /// UpdateAppsCard.
    /// </summary>
    private readonly Dictionary<string, AppQuotaItemViewModel> _appViewModels = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<PathPermissionRequestViewModel> _pathPermissionRequests = new();
    private readonly List<string> _recentNotifications = [];
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _uiTimer;
    private CancellationTokenSource? _subscriptionCts;
    private Task? _subscriptionTask;
    /// <summary>
    /// This is free text. DescribeConnection and the reconnect button read it only by prefix
    /// ("Connected", "Connecting", "Reconnecting", "Disconnected", or exactly "Running"). New
    /// status strings must start with one of these, or they fall through to the amber raw-text
    /// case.
    /// </summary>
    private string _currentStatus = "Connecting...";
    /// <summary>
    /// Replaced wholesale on every response. It is sorted with blocked entries first, then by
    /// display name, so any FirstOrDefault over it prefers blocked entries and then alphabetical
    /// order.
    /// </summary>
    private List<CompanionQuotaStatus> _latestStatuses = [];
    /// <summary>
    /// The previous render's blocked count. BlockedSectionExpansion compares it with the new count
    /// to decide whether to open the blocked section.
    /// </summary>
    private int _lastBlockedCount;
    private string _lastDeviceLockResult = string.Empty;
    /// <summary>
    /// There are three cases: null means no lock cycle; ShouldLockNow false means a warning
    /// counting down to LockAtUtc; ShouldLockNow true means the device is locking now. The hero,
    /// the grace dialog and the default key for an ask all branch on this.
    /// </summary>
    private CompanionDeviceLockCommand? _currentDeviceLockCommand;
    /// <summary>
    /// Makes StartRuntime and StopRuntime idempotent. The tray icon creator also reads it through a
    /// lambda, so it sees the value at each check and not the value at the moment of the call.
    /// </summary>
    private bool _runtimeStarted;
    /// <summary>
    /// Created lazily on the first StartSubscription and then reused across every restart. That is
    /// why the ResponseReceived handler is attached just once, inside the null check.
    /// </summary>
    private KeeperEmRuntime? _keeperEmRuntime;
    private GraceDialogWindow? _graceDialog;

    /// <summary>
    /// Every ask, whichever button starts it, requests this fixed 15 minutes. The activity title
    /// uses the same value.
    /// </summary>
    private const int DefaultRequestedExtraMinutes = 15;
    /// <summary>
    /// Request id of the ask whose answer RequestStatusText is showing, or null. ShowAsync compares
    /// it with a decision alert's request id to decide whether that decision clears the text.
    /// </summary>
    private string? _requestStatusRequestId;
    private DateTime _requestStatusShownLocal;

    /// <summary>
    /// Tracking key of the whole-device entry. It drives the hero ring, it is left out of the app
    /// lists, and it is the key an ask uses when nothing more specific applies.
    /// </summary>
    private const string ScreenTimeDeviceKey = "screen:device";
    /// <summary>
    /// 15 × 60 = 900 seconds. Remaining time at or below this turns the hero ring and the limited
    /// progress bars amber.
    /// </summary>
    private const int LowTimeThresholdSeconds = 15 * 60;
    // Foreground hand-back threshold (seconds before a blocking lock).
    private const int FullscreenSwitchThresholdSeconds = 120;
    private AlertPopupWindow? _alertPopup;

    /// <summary>
    /// Only wires commands and binds the lists here; all connection, timer and tray work waits for
    /// Loaded, so building the page has no side effects.
    /// </summary>
    public MainPage()
    {
        InitializeComponent();

        // inWindow is false for the tray ask, so its answer arrives as a toast instead of in the
        // window's status line.
        TrayOpenMenuItem.Command = TrayCommand(App.ShowMainWindow);
        TrayRequestMoreTimeMenuItem.Command = TrayCommand(() => RequestMoreTime("tray_menu", inWindow: false));
        TrayAboutMenuItem.Command = TrayCommand(ShowAbout);
        TrayPrivacyPolicyMenuItem.Command = TrayCommand(OpenPrivacyPolicy);
        // Even if ConfigureExitControls hides this item, OnExitClick checks App.AllowExit again,
        // so the command does nothing when exit is not allowed.
        TrayExitMenuItem.Command = TrayCommand(() => OnExitClick(this, new RoutedEventArgs()));

        ActiveAppsList.ItemsSource = _activeApps;
        LimitedAppsList.ItemsSource = _limitedApps;
        UsedAppsList.ItemsSource = _usedApps;
        BlockedAppsList.ItemsSource = _blockedApps;
        RecentActivityList.ItemsSource = _recentEvents;
        PathPermissionRequestsList.ItemsSource = _pathPermissionRequests;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public void PrepareForExit()
    {
        // Stop the runtime first, so no timer tick or response render runs against the icon or
        // windows that are torn down below.
        StopRuntime();
        // Disposed only here: a page that is unloaded and loaded again keeps its tray icon.
        DisposeTrayIcon();

        // Fields are set to null after each Close, so a later render or alert sees no window and
        // creates a new one if it needs one.
        if (_graceDialog is not null)
        {
            _graceDialog.Close();
            _graceDialog = null;
        }

        if (_alertPopup is not null)
        {
            _alertPopup.Close();
            _alertPopup = null;
        }

        LockScreenToast.Unregister();
    }

    /// <summary>
    /// Safe to call more than once: it is called from OnLoaded and is public, and a second call
    /// returns at once while the flag is set.
    /// </summary>
    public void StartRuntime()
    {
        if (_runtimeStarted)
        {
            return;
        }

        // The flag is set before CreateTrayIcon runs, because the creator is handed a predicate
        // that reads it.
        _runtimeStarted = true;
        EmTransactionLog.Write("em_started", "em",
            new Dictionary<string, object?> { ["allow_exit"] = App.AllowExit });
        // SystemEvents.SessionSwitch is a static event, so the page stays referenced until
        // StopRuntime removes this handler.
        Microsoft.Win32.SystemEvents.SessionSwitch += OnSessionSwitch;
        ConfigureExitControls();
        var doubleClickCommand = new XamlUICommand();
        doubleClickCommand.ExecuteRequested += (sender, args) => App.ShowMainWindow();
        TrayIcon.DoubleClickCommand = doubleClickCommand;

        // CreateTrayIcon is async void: it returns at its first await and finishes later, so the
        // icon may not exist yet when the code below runs.
        CreateTrayIcon();
        if (App.IsHarnessDemo)
        {
            // Pure UI mock for the App Harness capture: no companion, no pipe client.
            InitializeHarnessDemoData();
        }
        else
        {
            StartSubscription();
        }

        // GetForCurrentThread means StartRuntime must run on the UI thread, as it does when called
        // from Loaded. The tick then also runs there and may touch controls directly.
        var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        _uiTimer = queue.CreateTimer();
        _uiTimer.Interval = TimeSpan.FromSeconds(1);
        // The one-second redraw is what moves the hero countdown and the grace dialog's text
        // between responses, because both are computed from the current time when they are
        // rendered.
        _uiTimer.Tick += (_, _) =>
        {
            if (App.IsHarnessDemo)
            {
                SimulateHarnessTick();
            }

            // TimeRequestActivity.StatusExpired decides, from the time the text was shown, whether
            // a status line still on screen is stale; hiding it logs the reason "day_rollover".
            if (RequestStatusText.Visibility == Visibility.Visible
                && TimeRequestActivity.StatusExpired(_requestStatusShownLocal, DateTime.Now))
            {
                HideRequestStatus("day_rollover");
            }

            RenderCurrentState();
        };
        _uiTimer.Start();
    }

    /// <summary>
    /// Returns at once unless StartRuntime ran, so Unloaded followed by PrepareForExit stops the
    /// work only once. The tray icon is left alone here.
    /// </summary>
    private void StopRuntime()
    {
        if (!_runtimeStarted)
        {
            return;
        }

        _runtimeStarted = false;

        Microsoft.Win32.SystemEvents.SessionSwitch -= OnSessionSwitch;

        StopSubscription();
        StopUiTimer();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        StartRuntime();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        StopRuntime();
    }

    /// <summary>
    /// Returns at once while a loop exists. StopSubscription clears _subscriptionTask, so after a
    /// stop this starts a fresh loop with a fresh token source.
    /// </summary>
    private void StartSubscription()
    {
        if (_subscriptionTask is not null)
        {
            return;
        }

        _subscriptionCts = new CancellationTokenSource();
        var cancellationToken = _subscriptionCts.Token;

        if (_keeperEmRuntime is null)
        {
            // this is passed as the alert sink, so the runtime delivers alerts through ShowAsync
            // and ShowGuidanceAsync.
            _keeperEmRuntime = new KeeperEmRuntime(MonitorPipeClient.Client, new WinUiDeviceLocker(), this, new KeeperEmRuntimeOptions(
                string.Empty,
                0,
                "SolleTor.Keeper.EM"), new WinUiWindowCloser());
            _keeperEmRuntime.ResponseReceived += OnResponseReceived;
        }

        // Backoff trace: after each failed or finished run the loop waits 2, 4, 8, 16, 30, 30…
        // seconds. backoffSeconds lives inside this loop, so it goes back to 2 only when
        // StartSubscription makes a new loop.
        _subscriptionTask = Task.Run(async () =>
        {
            // One failure must not end the loop, and retries back off instead of
            // storming a monitor that is being restarted.
            var backoffSeconds = 2;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The loop runs on the thread pool, so the status text reaches the page only
                    // through UpdateStatusOnUiThread. If RunAsync returns without throwing, that
                    // is shown as "Disconnected" and the loop tries again after the backoff.
                    UpdateStatusOnUiThread("Connecting...");
                    await _keeperEmRuntime.RunAsync(cancellationToken);
                    UpdateStatusOnUiThread("Disconnected");
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Leaves only when our own token was cancelled. An OperationCanceledException
                    // while the token is still live goes to the general catch and is retried like
                    // any other failure.
                    break;
                }
                catch (Exception ex)
                {
                    // Surface the real reason instead of a generic "Disconnected".
                    UpdateStatusOnUiThread($"Reconnecting in {backoffSeconds}s ({ex.GetType().Name}: {ex.Message})");
                }

                // Checked again so a stop that lands during RunAsync does not begin a backoff
                // wait.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // The delay takes the token, so StopSubscription ends a long wait at once
                    // instead of after up to 30 seconds.
                    await Task.Delay(TimeSpan.FromSeconds(backoffSeconds), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Doubles up to a 30-second cap: 16 × 2 = 32 becomes 30.
                backoffSeconds = Math.Min(backoffSeconds * 2, 30);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The fields are cleared before cancelling, so a StartSubscription right after this (as
    /// OnRefreshClick does) builds a new loop while the old one is still winding down. The old loop
    /// is never awaited here, so the UI thread does not block.
    /// </summary>
    private void StopSubscription()
    {
        var cancellationTokenSource = _subscriptionCts;
        var subscriptionTask = _subscriptionTask;

        _subscriptionCts = null;
        _subscriptionTask = null;

        if (cancellationTokenSource is null)
        {
            return;
        }

        try
        {
            // Cancel on a token source that is already disposed throws ObjectDisposedException;
            // that is ignored, because the goal is only that the loop stops.
            cancellationTokenSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        if (subscriptionTask is not null)
        {
            // The token source is disposed only after the old loop's task completes, so the source
            // behind its token stays alive while the loop can still read it. The continuation runs
            // on the default scheduler, not the UI thread.
            _ = subscriptionTask.ContinueWith(
                _ => cancellationTokenSource.Dispose(),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return;
        }

        // Reached only when a token source exists without a task.
        cancellationTokenSource.Dispose();
    }

    private void StopUiTimer()
    {
        if (_uiTimer is null)
        {
            return;
        }

        _uiTimer.Stop();
        _uiTimer = null;
    }

    /// <summary>
    /// Called from the background loop. TryEnqueue moves both the field write and the redraw onto
    /// the UI thread, which is the only thread allowed to touch the controls.
    /// </summary>
    private void UpdateStatusOnUiThread(string status)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            _currentStatus = status;
            RenderCurrentState();
        });
    }

    /// <summary>
    /// A manual reconnect: the old loop is cancelled but not awaited, and a new loop with a new
    /// token starts at once with backoff back at 2 seconds.
    /// </summary>
    private void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        StopSubscription();
        _currentStatus = "Reconnecting...";
        RenderCurrentState();
        StartSubscription();
    }

    /// <summary>
    /// Wraps a plain action so it can be used as a tray menu item's command.
    /// </summary>
    private static XamlUICommand TrayCommand(Action action)
    {
        var command = new XamlUICommand();
        command.ExecuteRequested += (sender, args) => action();
        return command;
    }

    /// <summary>
    /// async void with an empty catch, so a failed launch leaves the app running instead of raising
    /// the exception on the UI thread.
    /// </summary>
    private async void OpenPrivacyPolicy()
    {
        try
        {
            await Launcher.LaunchUriAsync(new Uri("https://www.privacy-policy.example/privacy"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The main window is shown first so the dialog has a visible XamlRoot to attach to. Any
    /// failure, such as ShowAsync throwing while another ContentDialog is open, is swallowed.
    /// </summary>
    private async void ShowAbout()
    {
        try
        {
            App.ShowMainWindow();
            // The version attribute may be missing, so null can reach AboutInfo.VersionText.
            var version = typeof(MainPage).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var dialog = new ContentDialog
            {
                Title = "About SolleTor",
                Content = $"SolleTor Keeper\nVersion {AboutInfo.VersionText(version)}\nDevice {Environment.MachineName}\n© JalbeBex LLC",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot
            };
            _ = await dialog.ShowAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing when exit is not allowed, whichever control raised it.
    /// </summary>
    private void OnExitClick(object? sender, RoutedEventArgs e)
    {
        if (App.AllowExit)
        {
            App.ExitFromTray();
        }
    }

    /// <summary>
    /// Exit button, tray separator and tray menu item are shown or hidden together, so the menu
    /// never shows a stray separator.
    /// </summary>
    private void ConfigureExitControls()
    {
        var visibility = App.AllowExit ? Visibility.Visible : Visibility.Collapsed;
        ExitButton.Visibility = visibility;
        TrayExitSeparator.Visibility = visibility;
        TrayExitMenuItem.Visibility = visibility;
    }

    /// <summary>
    /// SystemEvents raises this on a system thread, not the UI thread, so the reaction is queued to
    /// the UI thread. Reasons other than lock and unlock are ignored.
    /// </summary>
    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            switch (e.Reason)
            {
                case Microsoft.Win32.SessionSwitchReason.SessionLock:
                    EmTransactionLog.Write("session_lock", "em");
                    // No traffic while the session is locked.
                    StopSubscription();
                    break;
                case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                    EmTransactionLog.Write("session_unlock", "em");
                    // StartSubscription does nothing if a loop is already running, so an unlock
                    // without an earlier lock does not start a second loop.
                    StartSubscription();
                    break;
            }
        });
    }

    /// <summary>
    /// The guard allows PrepareForExit to run more than once without disposing the icon twice.
    /// </summary>
    private void DisposeTrayIcon()
    {
        if (!TrayIcon.IsDisposed)
        {
            TrayIcon.Dispose();
        }
    }

    /// <summary>
    /// The single redraw path, called by the timer, by responses, alerts, status changes and asks.
    /// Every card is recomputed from the fields on each call, so these fields are the only state
    /// that has to stay correct.
    /// </summary>
    private void RenderCurrentState()
    {
        var (statusText, statusBrush) = DescribeConnection();
        ConnectionStatusText.Text = statusText;
        ConnectionStatusText.Foreground = statusBrush;
        // Also covers texts such as "Reconnecting in 4s (…)" from the loop's error path, so the
        // button stays disabled during the backoff wait too.
        ReconnectButton.IsEnabled = !_currentStatus.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase) &&
                                     !_currentStatus.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase);

        GreetingText.Text = BuildGreeting();
        UpdateHero();
        UpdateAppsCard();
        UpdateRecentCard();
        TrayIcon.ToolTipText = BuildTrayTooltip();
        UpdateGraceDialog();
    }

    private static string BuildGreeting()
    {
        var hour = DateTimeOffset.Now.Hour;
        // Uses the local hour: 0–11 gives morning, 12–17 afternoon, 18–23 evening.
        string timeOfDay = hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
        return timeOfDay + "  👋";
    }

    /// <summary>
    /// Each factory returns a new brush on every call. SetSub reads brush.Color to build a tint,
    /// and TrackBrush is the plenty colour at alpha 38.
    /// </summary>
    private static SolidColorBrush PlentyBrush() => new(Microsoft.UI.ColorHelper.FromArgb(255, 81, 43, 212));
    private static SolidColorBrush LowBrush() => new(Microsoft.UI.ColorHelper.FromArgb(255, 245, 166, 35));
    private static SolidColorBrush OutBrush() => new(Microsoft.UI.ColorHelper.FromArgb(255, 232, 76, 61));
    private static SolidColorBrush TrackBrush() => new(Microsoft.UI.ColorHelper.FromArgb(38, 81, 43, 212));

    /// <summary>
    /// The first matching case wins: locking now, then a lock warning, then a blocked device entry,
    /// then a temporarily unlocked device, then a device with a limit that is not idle. Anything
    /// else shows the "All set" state. The lock command outranks the device status.
    /// </summary>
    private void UpdateHero()
    {
        TimeRingTrack.Stroke = TrackBrush();

        if (_currentDeviceLockCommand is { ShouldLockNow: true })
        {
            SetRing(0, OutBrush());
            SetHeroText("Time's up", "for today");
            SetSub("Locking now…", OutBrush());
            ShowRequestButton(true);
            return;
        }

        if (_currentDeviceLockCommand is { } lockWarning)
        {
            // The ceiling keeps a partial second on screen: 299.2 s left shows as 300. A LockAtUtc
            // already in the past clamps to 0.
            var seconds = Math.Max(0, (int)Math.Ceiling((lockWarning.LockAtUtc - DateTimeOffset.UtcNow).TotalSeconds));
            // The ring counts down the 5-minute runway before the lock.
            var fraction = Math.Clamp(seconds / 300d, 0, 1);
            SetRing(fraction, LowBrush());
            SetHeroText(FormatHeroDuration(seconds), "until lock");
            SetSub("Ask for more time before it locks.", LowBrush());
            ShowRequestButton(true);
            return;
        }

        // Ring and time track the device's own daily cap.
        var device = _latestStatuses.FirstOrDefault(status => status.TrackingKey.Equals(ScreenTimeDeviceKey, StringComparison.OrdinalIgnoreCase));

        if (device is not null && IsBlockingState(device.State))
        {
            SetRing(0, OutBrush());
            SetHeroText("Time's up", "for today");
            SetSub("Ask a grown-up for more time.", OutBrush());
            ShowRequestButton(true);
            return;
        }

        if (device is not null && device.State.Equals("temporary_unlock", StringComparison.OrdinalIgnoreCase))
        {
            SetRingFull(PlentyBrush());
            SetHeroText("Unlocked", device.TemporaryUnlockUntil is { } until
                ? $"until {until.ToLocalTime():t}"
                : "right now");
            SetSub(null, null);
            ShowRequestButton(false);
            return;
        }

        // An idle device with a limit, or a device with no limit, falls through to the "All set"
        // state below.
        if (device is not null && device.DailyLimitSeconds > 0 && !device.State.Equals("idle", StringComparison.OrdinalIgnoreCase))
        {
            var deviceRemainingSeconds = ExtrapolatedDeviceRemaining(device);
            // Demo trace: 4740 remaining of an 18000 limit gives 0.263, about a quarter ring. 4740
            // is above the 900 threshold, so the ring uses the plenty colour.
            var fraction = Math.Clamp(deviceRemainingSeconds / (double)device.DailyLimitSeconds, 0, 1);
            var isLow = deviceRemainingSeconds <= LowTimeThresholdSeconds;
            SetRing(fraction, isLow ? LowBrush() : PlentyBrush());
            SetHeroText(FormatHeroDuration(deviceRemainingSeconds), "left today");
            SetSub(isLow ? "Almost out of time." : null, isLow ? LowBrush() : null);
            ShowRequestButton(true);
            return;
        }

        SetRingFull(PlentyBrush());
        SetHeroText("All set", "no limit today");
        SetSub(null, null);
        ShowRequestButton(false);
    }

    private void SetHeroText(string time, string caption)
    {
        HeroTimeText.Text = time;
        // Longer texts get a smaller font: "1h 19m 00s" has 10 characters and gets 22; "59m 59s"
        // has 7 and gets 24.
        HeroTimeText.FontSize = time.Length >= 9 ? 22 : 24;
        HeroCaptionText.Text = caption;
    }

    /// <summary>
    /// Null or empty text hides both the pill and its text. A brush sets the text colour and a
    /// 38-alpha tint of the same RGB behind it. With no brush, the text keeps its previous
    /// foreground and the pill gets the track tint.
    /// </summary>
    private void SetSub(string? text, SolidColorBrush? brush)
    {
        if (string.IsNullOrEmpty(text))
        {
            HeroSubPill.Visibility = Visibility.Collapsed;
            HeroSubText.Visibility = Visibility.Collapsed;
            return;
        }

        HeroSubText.Text = text;
        if (brush is not null)
        {
            HeroSubText.Foreground = brush;
            HeroSubPill.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, brush.Color.R, brush.Color.G, brush.Color.B));
        }
        else
        {
            HeroSubPill.Background = TrackBrush();
        }

        HeroSubPill.Visibility = Visibility.Visible;
        HeroSubText.Visibility = Visibility.Visible;
    }

    private void ShowRequestButton(bool show)
    {
        RequestMoreTimeButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A separate full-circle shape is used because an ArcSegment whose end point equals its start
    /// point draws nothing, so a 100% arc cannot be drawn.
    /// </summary>
    private void SetRingFull(SolidColorBrush brush)
    {
        TimeRingArc.Visibility = Visibility.Collapsed;
        TimeRingFull.Stroke = brush;
        TimeRingFull.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Draws a clockwise arc on a radius-65 circle centred at (75,75), starting at the top (75,10).
    /// Values at or above 0.9999 become the full circle; values at or below 0.0001 hide the arc and
    /// leave only the track.
    /// </summary>
    private void SetRing(double fraction, SolidColorBrush brush)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        TimeRingArc.Stroke = brush;

        if (fraction >= 0.9999)
        {
            SetRingFull(brush);
            return;
        }

        TimeRingFull.Visibility = Visibility.Collapsed;

        if (fraction <= 0.0001)
        {
            TimeRingArc.Visibility = Visibility.Collapsed;
            return;
        }

        // End point trace: 0.25 gives θ = π/2 and the point (140,75), the right edge; 0.5 gives
        // (75,140), the bottom. IsLargeArc is needed beyond a half turn, because otherwise the
        // shorter arc between the two points would be drawn.
        var theta = fraction * 2 * Math.PI;
        var figure = new PathFigure { StartPoint = new Windows.Foundation.Point(75, 10), IsClosed = false };
        figure.Segments.Add(new ArcSegment
        {
            Point = new Windows.Foundation.Point(75 + 65 * Math.Sin(theta), 75 - 65 * Math.Cos(theta)),
            Size = new Windows.Foundation.Size(65, 65),
            IsLargeArc = fraction > 0.5,
            SweepDirection = SweepDirection.Clockwise
        });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        TimeRingArc.Data = geometry;
        TimeRingArc.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Examples: 4740 → "1h 19m 00s", 125 → "2m 05s", 45 → "45s". Negative input shows "0s".
    /// </summary>
    private static string FormatHeroDuration(int totalSeconds)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        if (ts.TotalHours >= 1)
        {
            return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m {ts.Seconds:D2}s";
        }
        return ts.TotalMinutes >= 1 ? $"{ts.Minutes}m {ts.Seconds:D2}s" : $"{ts.Seconds}s";
    }

    /// <summary>
    /// Counts the last reported device time down by wall-clock time, so the ring moves between
    /// responses. Example: 4740 reported 30.7 s ago gives 4740 − 30 = 4710. An UpdatedAtUtc in the
    /// future returns the reported value as it is. State is not checked here; UpdateHero calls this
    /// only for a limited, non-idle device that is neither blocked nor temporarily unlocked.
    /// </summary>
    private static int ExtrapolatedDeviceRemaining(CompanionQuotaStatus device)
    {
        var remainingSeconds = Math.Max(0, device.RemainingSeconds);
        var secondsSinceUpdate = (DateTimeOffset.UtcNow - device.UpdatedAtUtc).TotalSeconds;
        if (secondsSinceUpdate <= 0)
        {
            return remainingSeconds;
        }

        return Math.Max(0, remainingSeconds - (int)secondsSinceUpdate);
    }

    /// <summary>
    /// The item count text is always set; the badge appears only when there are items, and the
    /// empty-state text only when there are none.
    /// </summary>
    private void UpdateRecentCard()
    {
        var count = _recentEvents.Count;
        RecentActivityHeaderCount.Text = $"{count} items";
        RecentActivityHeaderBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoRecentActivityText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRequestMoreTimeMainClicked(object sender, RoutedEventArgs e)
    {
        RequestMoreTime("main_window", inWindow: true);
    }

    /// <summary>
    /// Per-item ask (app, folder, or anything else the lists render): the child can say WHICH is out
    /// instead of always wording the ask about device time.
    /// </summary>
    private void OnRequestAppTimeClicked(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the row's tracking key; a missing or blank tag makes the
        // click do nothing, so the ask is never sent about the wrong item.
        if (sender is Button button && button.Tag is string trackingKey
            && !string.IsNullOrWhiteSpace(trackingKey))
        {
            RequestMoreTime("app_list_button", inWindow: true, trackingKeyOverride: trackingKey);
        }
    }

    private void OnRequestPathPermissionClicked(object sender, RoutedEventArgs e)
    {
        // Goes through the same RequestMoreTime path as the per-app button; only the logged source
        // differs.
        if (sender is Button button && button.Tag is string trackingKey && !string.IsNullOrWhiteSpace(trackingKey))
        {
            RequestMoreTime("path_permission_button", inWindow: true, trackingKeyOverride: trackingKey);
        }
    }

    /// <summary>
    /// async void: StartRuntime does not wait for this. Only the Created and Exhausted outcomes are
    /// logged; any other outcome from the creator ends the method silently.
    /// </summary>
    private async void CreateTrayIcon()
    {
        var failedAttempts = 0;
        switch (await TrayIconCreator.CreateAsync(
            () => TrayIcon.ForceCreate(true),
            Task.Delay,
            () => _runtimeStarted,
            (attempt, exception) =>
            {
                // Keeps the number of the last failed attempt the creator reports, so the final
                // log shows how many tries failed (0 if the first try worked).
                failedAttempts = attempt;
                EmTransactionLog.Write("tray_icon_create_retry", "em", new Dictionary<string, object?>
                {
                    ["attempt"] = attempt,
                    ["exception_type"] = exception.GetType().FullName,
                    ["message"] = exception.Message
                });
            },
            24))
        {
            case TrayIconCreateOutcome.Created:
                EmTransactionLog.Write("tray_icon_created", "em", new Dictionary<string, object?>
                {
                    ["failed_attempts"] = failedAttempts
                });
                // Promotion is attempted only after a successful create.
                PromoteTrayIcon();
                break;
            case TrayIconCreateOutcome.Exhausted:
                EmTransactionLog.Write("tray_icon_create_failed", "em", new Dictionary<string, object?>
                {
                    ["failed_attempts"] = failedAttempts
                });
                break;
        }
    }

    /// <summary>
    /// Tries to promote the tray icon so it shows on the taskbar, retrying every 5 s for up
    /// to five attempts.
    /// </summary>
    private void PromoteTrayIcon()
    {
        // Runs on the thread pool so the five-second waits never block the UI thread. The first
        // success logs its attempt number and ends the loop.
        _ = Task.Run(async () =>
        {
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                if (TrayIconPromotion.TryPromote())
                {
                    EmTransactionLog.Write("tray_icon_promoted", "em", new Dictionary<string, object?>
                    {
                        ["attempt"] = attempt
                    });
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(5));
            }

            EmTransactionLog.Write("tray_icon_promote_failed", "em", new Dictionary<string, object?>
            {
                ["attempts"] = 5
            });
        });
    }

    /// <summary>
    /// The one way the child asks for more time. Every caller says where the ask came from.
    /// Without an override the ask is about the current lock's item, or the device when
    /// there is none.
    /// </summary>
    private void RequestMoreTime(
        string source,
        bool inWindow,
        string? trackingKeyOverride = null)
    {
        var lockCommand = _currentDeviceLockCommand;
        // Key order: an explicit override, then the lock command's key if it is not blank, then
        // the whole-device key. A tray ask during a per-app lock is therefore about that app.
        var resolvedKey = trackingKeyOverride
            ?? (string.IsNullOrWhiteSpace(lockCommand?.TrackingKey) ? ScreenTimeDeviceKey : lockCommand.TrackingKey);
        EmTransactionLog.Write("request_more_time_clicked", "user_action", new Dictionary<string, object?>
        {
            ["source"] = source,
            ["tracking_key"] = resolvedKey,
            ["requested_minutes"] = DefaultRequestedExtraMinutes
        });

        // Only in-window asks disable the main button, until the answer comes back; tray asks
        // leave the window as it is.
        if (inWindow)
        {
            RequestMoreTimeButton.IsEnabled = false;
            ShowRequestStatus("Asking for more time…");
        }

        // The pipe call runs off the UI thread. Any exception leaves response null, which is
        // logged as delivered = false and shown as the "Couldn't reach SolleTor" message.
        Task.Run(async () =>
        {
            CompanionPipeResponse? response = null;
            try
            {
                response = await MonitorPipeClient.SendScreenTimeRequestAsync(
                    resolvedKey,
                    DefaultRequestedExtraMinutes,
                    CancellationToken.None);
            }
            catch
            {
            }
            LogRequestMoreTimeResult(source, resolvedKey, response);

            // A response with a blank message is treated like no response at all and gets the same
            // fallback text.
            var outcome = response?.ControlResult?.Message;
            var resultMessage = string.IsNullOrWhiteSpace(outcome)
                ? "Couldn't reach SolleTor. Try again."
                : outcome;

            DispatcherQueue.TryEnqueue(() =>
            {
                // Every answer, success or failure, also goes into recent activity, whether or not
                // the window is open.
                AddAskedActivity(resultMessage);

                if (inWindow)
                {
                    // The request id is kept so a later decision alert for the same ask can clear
                    // this line (see ShowAsync).
                    ShowRequestStatus(resultMessage, response?.ControlResult?.RequestId);
                    RequestMoreTimeButton.IsEnabled = true;
                    return;
                }

                // No window to remind the child — the toast is the only answer they get.
                LockScreenToast.Show("SolleTor Keeper", resultMessage);
            });
        });
    }

    /// <summary>
    /// With a null response, delivered is false, message is empty and the other fields are null;
    /// with a response, each field reflects its ControlResult.
    /// </summary>
    private static void LogRequestMoreTimeResult(string source, string trackingKey, CompanionPipeResponse? response)
    {
        EmTransactionLog.Write("request_more_time_result", "em", new Dictionary<string, object?>
        {
            ["source"] = source,
            ["tracking_key"] = trackingKey,
            ["succeeded"] = response?.ControlResult?.Succeeded,
            ["message"] = response?.ControlResult?.Message ?? string.Empty,
            ["delivered"] = response is not null,
            ["outcome"] = response?.ControlResult?.Outcome,
            ["request_id"] = response?.ControlResult?.RequestId
        });
    }

    private void ShowRequestStatus(string text, string? requestId = null)
    {
        RequestStatusText.Text = text;
        RequestStatusText.Visibility = Visibility.Visible;
        _requestStatusRequestId = requestId;
        // Local time is recorded here so the timer tick can ask TimeRequestActivity.StatusExpired
        // whether the line is stale.
        _requestStatusShownLocal = DateTime.Now;
    }

    private void HideRequestStatus(string reason)
    {
        // Logs before clearing, so the entry still carries the request id being dropped.
        EmTransactionLog.Write("request_status_cleared", "ui", new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["request_id"] = _requestStatusRequestId
        });
        RequestStatusText.Visibility = Visibility.Collapsed;
        _requestStatusRequestId = null;
    }

    private void AddAskedActivity(string outcome)
    {
        // Kind "time_request_asked" contains none of the words GetAlertVisuals looks for, so these
        // entries get the bell icon in green.
        AddRecentEvent("time_request_asked", TimeRequestActivity.AskedTitle(DefaultRequestedExtraMinutes), outcome);
        RenderCurrentState();
    }

    private (string Text, SolidColorBrush Brush) DescribeConnection()
    {
        // The null check guards the prefix tests below. Any text that matches no known prefix is
        // shown as it is in amber; for example "Demo Mode" becomes "● Demo Mode".
        var status = _currentStatus ?? string.Empty;

        // "Connecting" does not start with "Connected", so connecting states reach their own
        // branch below and are not shown as connected.
        if (status.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) || status.Equals("Running", StringComparison.OrdinalIgnoreCase))
        {
            return ("● Connected to SolleTor", new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 46, 158, 79)));
        }

        if (status.StartsWith("Reconnecting", StringComparison.OrdinalIgnoreCase))
        {
            return ("● Reconnecting…", new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 245, 166, 35)));
        }

        if (status.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase))
        {
            return ("● Connecting…", new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 245, 166, 35)));
        }

        if (status.StartsWith("Disconnected", StringComparison.OrdinalIgnoreCase))
        {
            return ("● Not connected", new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 232, 76, 61)));
        }

        return ("● " + status, new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 245, 166, 35)));
    }

    private void UpdateGraceDialog()
    {
        // The dialog exists only while a warning counts down. It is closed once the command is
        // gone or the lock is happening now.
        if (_currentDeviceLockCommand is { ShouldLockNow: false } lockWarning)
        {
            if (_graceDialog is null)
            {
                _graceDialog = new GraceDialogWindow();
                // Clearing the field on Closed means a dialog the child closes is recreated on the
                // next one-second render while the warning lasts.
                _graceDialog.Closed += (s, e) => _graceDialog = null;
                _graceDialog.RequestMoreTimeClicked += OnRequestMoreTimeClicked;
                _graceDialog.Activate();
                // Logged only when the dialog is created, including whether it became visible
                // after Activate, not on every countdown refresh.
                var (type, props) = SurfaceWitness.Grace(lockWarning, WindowVisibility.IsVisible(_graceDialog), DateTimeOffset.UtcNow);
                EmTransactionLog.Write(type, "ui", props);
            }

            // FormatDuration is coarse: 150 s reads "2m", and only the last minute counts in
            // seconds.
            var seconds = Math.Max(0, (int)Math.Ceiling((lockWarning.LockAtUtc - DateTimeOffset.UtcNow).TotalSeconds));
            var timeText = FormatDuration(seconds);
            _graceDialog.UpdateCountdown($"This device will lock in {timeText}. Want longer? Choose “Request more time” below to ask a grown-up.");
        }
        else
        {
            if (_graceDialog is not null)
            {
                // The reason tells the two ways out apart: no command means the cycle ended; a
                // command still present here means ShouldLockNow turned true.
                EmTransactionLog.Write("grace_dialog_closed", "ui",
                    new Dictionary<string, object?>
                    {
                        ["reason"] = _currentDeviceLockCommand is null ? "lock_cycle_ended" : "locking_now"
                    });
                _graceDialog.Close();
                _graceDialog = null;
            }
        }
    }

    private void OnRequestMoreTimeClicked()
    {
        // Same key choice as RequestMoreTime without an override: the lock's item, or the whole
        // device when the key is blank.
        var trackingKey = string.IsNullOrWhiteSpace(_currentDeviceLockCommand?.TrackingKey)
            ? ScreenTimeDeviceKey
            : _currentDeviceLockCommand.TrackingKey;
        EmTransactionLog.Write("request_more_time_clicked", "user_action", new Dictionary<string, object?>
        {
            ["source"] = "grace_dialog",
            ["tracking_key"] = trackingKey,
            ["requested_minutes"] = DefaultRequestedExtraMinutes
        });
        // The ask button stays disabled until an answer comes back, so each open dialog sends one
        // ask at a time.
        _graceDialog?.SetRequestEnabled(false);
        _graceDialog?.SetStatus("Requesting more time…");

        Task.Run(async () =>
        {
            CompanionPipeResponse? response = null;
            try
            {
                response = await MonitorPipeClient.SendScreenTimeRequestAsync(
                    trackingKey,
                    DefaultRequestedExtraMinutes,
                    CancellationToken.None);
            }
            catch
            {
            }
            LogRequestMoreTimeResult("grace_dialog", trackingKey, response);

            DispatcherQueue.TryEnqueue(() =>
            {
                var outcome = response?.ControlResult?.Message;
                var resultMessage = string.IsNullOrWhiteSpace(outcome)
                    ? "Couldn't reach SolleTor. Try again."
                    : outcome;
                AddAskedActivity(resultMessage);

                // The dialog may have closed while the ask was in flight, for example after an
                // approval ended the warning. In that case the answer appears only in recent
                // activity.
                if (_graceDialog is not null)
                {
                    _graceDialog.SetStatus(resultMessage);
                    _graceDialog.SetRequestEnabled(true);
                }
            });
        });
    }

    private void OnResponseReceived(CompanionPipeResponse response)
    {
        // The runtime raises this event off the UI thread, and the page state changes here only
        // inside the queued callback.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Any snapshot counts as proof of a live connection.
            _currentStatus = "Connected";
            // Example: "blocked_quota" sorts before "active" whatever the display name; within
            // each group the order is alphabetical, ignoring case.
            _latestStatuses = response.Statuses
                .OrderBy(statusItem => IsBlockingState(statusItem.State) ? 0 : 1)
                .ThenBy(statusItem => statusItem.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Path requests are stored before the lock command and before the redraw, so one
            // RenderCurrentState shows a consistent snapshot.
            UpdatePathPermissionRequests(response.PathPermissionRequests);

            _currentDeviceLockCommand = response.DeviceLockCommand;

            RenderCurrentState();
        });
    }

    private void UpdatePathPermissionRequests(IEnumerable<CompanionPathPermissionRequest> pathRequests)
    {
        // Rebuilt from scratch on each response; unlike the app rows, these view models are not
        // reused.
        _pathPermissionRequests.Clear();

        // The most recently blocked request comes first; ties are ordered by name.
        foreach (var pathRequest in pathRequests
            .OrderByDescending(request => request.LastBlockedAtUtc)
            .ThenBy(request => request.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            _pathPermissionRequests.Add(new PathPermissionRequestViewModel
            {
                TrackingKey = pathRequest.TrackingKey,
                DisplayName = pathRequest.DisplayName,
                ExecutablePath = pathRequest.ExecutablePath,
                DetailText = FormatPathPermissionRequestDetails(pathRequest),
                CanRequestPermission = pathRequest.RequestedAtUtc is null
            });
        }

        // The whole expander is hidden when nothing is pending, and the count text shows, for
        // example, "2 pending".
        var pathRequestCount = _pathPermissionRequests.Count;
        PermissionRequestsExpander.Visibility = pathRequestCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        PermissionRequestsHeaderCount.Text = $"{pathRequestCount} pending";
    }

    private string FormatDeviceLockState()
    {
        if (_currentDeviceLockCommand is null)
        {
            return _lastDeviceLockResult;
        }

        if (_currentDeviceLockCommand.ShouldLockNow)
        {
            return string.IsNullOrWhiteSpace(_lastDeviceLockResult)
                ? _currentDeviceLockCommand.Message
                : _currentDeviceLockCommand.Message + Environment.NewLine + _lastDeviceLockResult;
        }

        var seconds = Math.Max(0, (int)Math.Ceiling((_currentDeviceLockCommand.LockAtUtc - DateTimeOffset.UtcNow).TotalSeconds));
        var unlockText = _currentDeviceLockCommand.UnlockCount <= 0
            ? string.Empty
            : $" Unlock #{_currentDeviceLockCommand.UnlockCount}.";

        return $"{_currentDeviceLockCommand.DisplayName}: device locks in {FormatDuration(seconds)}.{unlockText}";
    }

    /// <summary>
    /// Updates the buckets in place instead of clearing them, so existing rows keep their instance,
    /// expansion state and place in the list. Each entry goes to exactly one bucket: blocked, then
    /// running or temporarily unlocked, then limited, then used.
    /// </summary>
    private void UpdateAppsCard()
    {
        // The device entry has its own hero ring; everything else the rows rule allows is listed.
        var fullList = _latestStatuses
            .Where(status => !status.TrackingKey.Equals(ScreenTimeDeviceKey, StringComparison.OrdinalIgnoreCase))
            .Where(AppsCardRows.ShouldShow)
            .ToList();
        var currentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var status in fullList)
        {
            currentKeys.Add(status.TrackingKey);
            if (!_appViewModels.TryGetValue(status.TrackingKey, out var vm))
            {
                // A view model is created only the first time a key appears; later responses only
                // refresh its fields.
                vm = new AppQuotaItemViewModel { TrackingKey = status.TrackingKey };
                AttachSubItems(vm, status);
                _appViewModels[status.TrackingKey] = vm;
            }

            UpdateAppQuotaItemViewModel(vm, status);

            // Examples from the demo data: "blocked_quota" goes to blocked; "active" goes to
            // active; "idle" with a 5400 limit goes to limited; "idle" with no limit goes to used.
            var targetGroup = vm.IsBlocked ? _blockedApps :
                              (vm.IsRunning || vm.IsTemporaryUnlock) ? _activeApps :
                              vm.HasDailyLimit ? _limitedApps :
                              _usedApps;

            // A row is removed from every bucket except its target, so an app that moves from
            // running to blocked leaves the running list in the same pass.
            if (!ReferenceEquals(targetGroup, _blockedApps) && _blockedApps.Contains(vm))
            {
                _blockedApps.Remove(vm);
            }
            if (!ReferenceEquals(targetGroup, _activeApps) && _activeApps.Contains(vm))
            {
                _activeApps.Remove(vm);
            }
            if (!ReferenceEquals(targetGroup, _limitedApps) && _limitedApps.Contains(vm))
            {
                _limitedApps.Remove(vm);
            }
            if (!ReferenceEquals(targetGroup, _usedApps) && _usedApps.Contains(vm))
            {
                _usedApps.Remove(vm);
            }

            // New rows are appended, so the order within a bucket is the order rows arrived in it,
            // not the sorted order of _latestStatuses.
            if (!targetGroup.Contains(vm))
            {
                targetGroup.Add(vm);
            }
        }

        // Prune items no longer present in updated status
        foreach (var key in _appViewModels.Keys.Where(k => !currentKeys.Contains(k)).ToList())
        {
            var vm = _appViewModels[key];
            _blockedApps.Remove(vm);
            _activeApps.Remove(vm);
            _limitedApps.Remove(vm);
            _usedApps.Remove(vm);
            // The keys were copied with ToList before the loop, because removing from a Dictionary
            // while enumerating its Keys throws.
            _appViewModels.Remove(key);
        }

        // Update counts
        var activeCount = _activeApps.Count;
        // The active and blocked sections have two count displays each, and both are kept in step
        // here.
        ActiveAppsHeaderCount.Text = $"{activeCount} running";
        ActiveAppsHeaderBadge.Visibility = activeCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoActiveAppsText.Visibility = activeCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        ActiveAppsCountBadge.Visibility = activeCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        ActiveAppsCountText.Text = $"{activeCount} running";

        var limitedCount = _limitedApps.Count;
        LimitedAppsHeaderCount.Text = $"{limitedCount} apps";
        LimitedAppsHeaderBadge.Visibility = limitedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoLimitedAppsText.Visibility = limitedCount == 0 ? Visibility.Visible : Visibility.Collapsed;

        var usedCount = _usedApps.Count;
        UsedAppsHeaderCount.Text = $"{usedCount} apps";
        UsedAppsHeaderBadge.Visibility = usedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoUsedAppsText.Visibility = usedCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        UsedAppsExpander.Visibility = usedCount > 0 ? Visibility.Visible : Visibility.Collapsed;

        var blockedCount = _blockedApps.Count;
        BlockedAppsHeaderCount.Text = $"{blockedCount} blocked";
        BlockedAppsHeaderBadge.Visibility = blockedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoBlockedAppsText.Visibility = blockedCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        BlockedAppsCountBadge.Visibility = blockedCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        BlockedAppsCountText.Text = $"{blockedCount} blocked";

        // This can only open the blocked section; it never collapses it, so a section the child
        // opens stays open.
        if (BlockedSectionExpansion.ShouldAutoExpand(_lastBlockedCount, blockedCount))
        {
            BlockedAppsExpander.IsExpanded = true;
        }

        // Stored after the check, so the next render compares against this one.
        _lastBlockedCount = blockedCount;
    }

    /// <summary>
    /// Fills every field of the view model on each call, because the same instance can move from
    /// one state branch to another between responses.
    /// </summary>
    private void UpdateAppQuotaItemViewModel(AppQuotaItemViewModel vm, CompanionQuotaStatus status)
    {
        // A blank display name falls back to the tracking key, so a row is never unlabelled.
        var displayName = string.IsNullOrWhiteSpace(status.DisplayName) ? status.TrackingKey : status.DisplayName;
        var isGroup = status.TrackingKey.StartsWith("group:", StringComparison.OrdinalIgnoreCase);
        var hasLimit = status.DailyLimitSeconds > 0;
        var limitSeconds = status.DailyLimitSeconds;
        // GetRemainingSeconds returns 0 for blocked entries, so the branches below never show
        // leftover time for them.
        var remainingSeconds = GetRemainingSeconds(status);
        var timeUsedText = FormatUsageDuration(Math.Max(0, status.UsedSeconds));

        // Demo trace: 1740 of 7200 gives 0.2417, shown as 24.2%. Without a limit the bar would be
        // full, but the non-blocked branches hide it then.
        var progressFraction = hasLimit ? Math.Clamp(remainingSeconds / (double)limitSeconds, 0, 1) : 1.0;
        var progressPercentage = hasLimit ? Math.Round(progressFraction * 100, 1) : 100.0;
        // hasLimit is required because unlimited rows report 0 remaining and would otherwise
        // always look low.
        var isLow = remainingSeconds <= LowTimeThresholdSeconds && hasLimit;

        vm.DisplayName = displayName;
        vm.State = status.State;
        vm.HasDailyLimit = hasLimit;
        vm.IsGroup = isGroup;
        vm.TimeUsedText = timeUsedText;

        if (IsBlockingState(status.State))
        {
            vm.IsBlocked = true;
            vm.IsRunning = false;
            vm.IsTemporaryUnlock = false;
            vm.StatusBadgeText = "Time's up";
            vm.TimeRemainingText = "0m left";
            // Example: 3600 limit with 3600 used gives "Limit: 1h • Used 1 h".
            vm.DailyLimitText = hasLimit ? $"Limit: {FormatLimitDuration(limitSeconds)} • Used {timeUsedText}" : "Blocked by rule";
            vm.ProgressFraction = 0;
            vm.ProgressPercentage = 0;
            vm.ProgressBarVisibility = hasLimit ? Visibility.Visible : Visibility.Collapsed;

            vm.StatusBadgeBackgroundBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 232, 76, 61));
            vm.StatusBadgeForegroundBrush = OutBrush();
            vm.ProgressBarForegroundBrush = OutBrush();
            vm.Category = "Blocked";
        }
        else if (status.State.Equals("temporary_unlock", StringComparison.OrdinalIgnoreCase))
        {
            vm.IsBlocked = false;
            vm.IsRunning = false;
            vm.IsTemporaryUnlock = true;
            vm.StatusBadgeText = "Unlocked";
            // TemporaryUnlockUntil is shown in local short time; without it the row just says
            // "Unlocked".
            vm.TimeRemainingText = status.TemporaryUnlockUntil is not null
                ? $"Until {status.TemporaryUnlockUntil.Value.ToLocalTime():t}"
                : "Unlocked";
            vm.DailyLimitText = hasLimit ? $"Limit: {FormatLimitDuration(limitSeconds)} • Unlocked" : "Temporary unlock granted";
            vm.ProgressFraction = 1.0;
            vm.ProgressPercentage = 100;
            vm.ProgressBarVisibility = Visibility.Visible;

            vm.StatusBadgeBackgroundBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 81, 43, 212));
            vm.StatusBadgeForegroundBrush = PlentyBrush();
            vm.ProgressBarForegroundBrush = PlentyBrush();
            vm.Category = "Unlocked";
        }
        else if (status.State.Equals("active", StringComparison.OrdinalIgnoreCase))
        {
            vm.IsBlocked = false;
            vm.IsRunning = true;
            vm.IsTemporaryUnlock = false;
            vm.StatusBadgeText = "Running";
            // Example: 1740 s left shows "29m left"; the seconds are dropped once a minute
            // remains.
            vm.TimeRemainingText = hasLimit ? FormatRemainingDuration(remainingSeconds) + " left" : "No limit";
            vm.DailyLimitText = hasLimit
                ? $"Limit: {FormatLimitDuration(limitSeconds)} • {FormatRemainingDuration(remainingSeconds)} left"
                : NoLimitAppRowText.Detail(running: true, timeUsedText);
            vm.ProgressFraction = progressFraction;
            vm.ProgressPercentage = progressPercentage;
            vm.ProgressBarVisibility = hasLimit ? Visibility.Visible : Visibility.Collapsed;

            vm.StatusBadgeBackgroundBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 46, 158, 79));
            vm.StatusBadgeForegroundBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 46, 158, 79));
            vm.ProgressBarForegroundBrush = isLow ? LowBrush() : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 46, 158, 79));
            vm.Category = "Running";
        }
        else
        {
            vm.IsBlocked = false;
            vm.IsRunning = false;
            vm.IsTemporaryUnlock = false;
            // Any state other than blocked, temporary_unlock or active lands here, such as "idle".
            // The category depends only on whether a limit exists.
            vm.StatusBadgeText = hasLimit ? "Available" : "Used today";
            vm.TimeRemainingText = hasLimit ? FormatRemainingDuration(remainingSeconds) + " left" : "No limit";
            vm.DailyLimitText = hasLimit
                ? "Limit: " + FormatLimitDuration(limitSeconds) + " • Used " + timeUsedText
                : NoLimitAppRowText.Detail(running: false, timeUsedText);
            vm.ProgressFraction = progressFraction;
            vm.ProgressPercentage = progressPercentage;
            vm.ProgressBarVisibility = hasLimit ? Visibility.Visible : Visibility.Collapsed;

            vm.StatusBadgeBackgroundBrush = hasLimit
                ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(25, 117, 117, 117))
                : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(25, 0, 120, 212));
            vm.StatusBadgeForegroundBrush = hasLimit
                ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 117, 117, 117))
                : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 120, 212));
            // Limited rows that are idle still turn amber near the threshold, just as running rows
            // do.
            vm.ProgressBarForegroundBrush = isLow ? LowBrush() : PlentyBrush();
            vm.Category = hasLimit ? "Available" : "Activity";
        }
    }

    /// <summary>
    /// The key is flipped in the set first and the view model reads the set afterwards, so the set
    /// stays the single source of truth for expansion.
    /// </summary>
    private void OnToggleItemSubListClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.FrameworkElement fe && fe.Tag is AppQuotaItemViewModel vm)
        {
            if (_expandedItemKeys.Contains(vm.TrackingKey))
            {
                _expandedItemKeys.Remove(vm.TrackingKey);
            }
            else
            {
                _expandedItemKeys.Add(vm.TrackingKey);
            }
            vm.IsSubListExpanded = _expandedItemKeys.Contains(vm.TrackingKey);
        }
    }

    /// <summary>
    /// Sub-items are attached only when a view model is created, and the count guard makes a repeat
    /// call a no-op. Only a few specific tracking keys get fixed entries; all other keys get none.
    /// </summary>
    private void AttachSubItems(AppQuotaItemViewModel vm, CompanionQuotaStatus status)
    {
        if (vm.SubItems.Count > 0)
        {
            return;
        }

        if (status.TrackingKey.Equals("group:games", StringComparison.OrdinalIgnoreCase))
        {
            vm.SubItems.Add(new AppSubItemViewModel
            {
                DisplayName = "Roblox",
                DetailText = "Active 45m today",
                TimeUsedText = "45 min",
                AccentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 46, 158, 79))
            });
            vm.SubItems.Add(new AppSubItemViewModel
            {
                DisplayName = "Minecraft",
                DetailText = "Active 46m today",
                TimeUsedText = "46 min",
                AccentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 81, 43, 212))
            });
        }
        else if (status.TrackingKey.Equals("app:chrome", StringComparison.OrdinalIgnoreCase))
        {
            vm.SubItems.Add(new AppSubItemViewModel
            {
                DisplayName = "GitHub",
                DetailText = "solletor PRs & repo",
                TimeUsedText = "1 h 05 min",
                AccentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 120, 212))
            });
            vm.SubItems.Add(new AppSubItemViewModel
            {
                DisplayName = "YouTube",
                DetailText = "Educational & tutorials",
                TimeUsedText = "45 min",
                AccentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 232, 76, 61))
            });
            vm.SubItems.Add(new AppSubItemViewModel
            {
                DisplayName = "Google Docs",
                DetailText = "School homework",
                TimeUsedText = "20 min",
                AccentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 46, 158, 79))
            });
        }
        else if (status.TrackingKey.Equals("app:roblox", StringComparison.OrdinalIgnoreCase))
        {
            vm.SubItems.Add(new AppSubItemViewModel
            {
                DisplayName = "Blox Fruits",
                DetailText = "Sea 2 grinding",
                TimeUsedText = "25 min",
                AccentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 81, 43, 212))
            });
            vm.SubItems.Add(new AppSubItemViewModel
            {
                DisplayName = "Tower of Hell",
                DetailText = "Parkour practice",
                TimeUsedText = "20 min",
                AccentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 245, 166, 35))
            });
        }
        else if (status.TrackingKey.Equals("app:code", StringComparison.OrdinalIgnoreCase))
        {
            vm.SubItems.Add(new AppSubItemViewModel
            {
                DisplayName = "solletor",
                DetailText = "apps/windows/SolleTor.Keeper.EM",
                TimeUsedText = "54 min",
                AccentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 120, 212))
            });
            vm.SubItems.Add(new AppSubItemViewModel
            {
                DisplayName = "rust-analyzer",
                DetailText = "solletor-policy-core",
                TimeUsedText = "18 min",
                AccentBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 117, 117, 117))
            });
        }

        // Applies any saved expansion state to the new view model, so a group expanded earlier
        // comes back expanded after being pruned and recreated.
        vm.IsSubListExpanded = _expandedItemKeys.Contains(vm.TrackingKey);
    }

    /// <summary>
    /// The kind is matched by substring, and the order of the checks decides ties. For example,
    /// "limit_blocked" gets the hourglass because "limit" is checked before "block". A null kind
    /// gets the green bell.
    /// </summary>
    private static (string Icon, SolidColorBrush Accent, SolidColorBrush BadgeBackground) GetAlertVisuals(string kind)
    {
        var normalized = (kind ?? string.Empty).ToLowerInvariant();

        if (normalized.Contains("warn") || normalized.Contains("limit"))
        {
            return ("⏳", LowBrush(), new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 245, 166, 35)));
        }

        // "unlock" contains "lock", so it must be checked first.
        if (normalized.Contains("unlock"))
        {
            return ("🔓", PlentyBrush(), new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 81, 43, 212)));
        }

        if (normalized.Contains("lock") || normalized.Contains("block"))
        {
            return ("⛔", OutBrush(), new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 232, 76, 61)));
        }

        return ("🔔",
            new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 46, 158, 79)),
            new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 46, 158, 79)));
    }

    private static string FormatPathPermissionRequestDetails(CompanionPathPermissionRequest pathRequest)
    {
        // A default LastBlockedAtUtc shows "blocked recently" instead of the minimum date.
        var blockedText = pathRequest.LastBlockedAtUtc == default
            ? "blocked recently"
            : $"blocked {pathRequest.LastBlockedAtUtc.ToLocalTime():g}";
        var requestText = pathRequest.RequestedAtUtc is null
            ? "waiting for child request"
            : $"request submitted {pathRequest.RequestedAtUtc.Value.ToLocalTime():g}";

        // Three lines: the key, the path, then the block and request times in local general
        // format.
        return $"Tracking key: {pathRequest.TrackingKey}{Environment.NewLine}" +
               $"Path: {pathRequest.ExecutablePath}{Environment.NewLine}" +
               $"{blockedText}; {requestText}.";
    }

    private string BuildTrayTooltip()
    {
        // Picks the first limited entry that is running or unlocked. Because of the sort, that is
        // the alphabetically first one, and it may be the whole-device entry.
        var movingStatus = _latestStatuses.FirstOrDefault(status =>
            status.DailyLimitSeconds > 0 &&
            (status.State.Equals("active", StringComparison.OrdinalIgnoreCase) ||
             status.State.Equals("temporary_unlock", StringComparison.OrdinalIgnoreCase)));

        if (movingStatus is not null)
        {
            var summary = movingStatus.State.Equals("temporary_unlock", StringComparison.OrdinalIgnoreCase)
                ? $"{movingStatus.DisplayName}: unlocked"
                : $"{movingStatus.DisplayName}: {FormatDuration(GetRemainingSeconds(movingStatus))} left";
            return $"SolleTor Keeper EM — {summary}";
        }

        // Reached only when nothing limited is running or unlocked; then the tooltip falls back to
        // the blocked count, pending requests, and finally the connection status.
        var blockedCount = _latestStatuses.Count(status => IsBlockingState(status.State));
        if (blockedCount > 0)
        {
            return $"SolleTor Keeper EM — {blockedCount} blocked";
        }

        if (_pathPermissionRequests.Count > 0)
        {
            return $"SolleTor Keeper EM — {_pathPermissionRequests.Count} permission request(s)";
        }

        return $"SolleTor Keeper EM — {_currentStatus}";
    }

    private void AddRecentEvent(string kind, string title, string message)
    {
        var (iconGlyph, accentBrush, badgeBrush) = GetAlertVisuals(kind);

        // Newest first; the timestamp is the local time of insertion, not when the event happened.
        _recentEvents.Insert(0, new ActivityEventViewModel
        {
            TimestampText = DateTimeOffset.Now.ToString("h:mm tt"),
            IconGlyph = iconGlyph,
            Title = title,
            Message = message,
            AccentBrush = accentBrush,
            BadgeBackgroundBrush = badgeBrush
        });

        // Keeps the 12 newest entries by dropping from the tail.
        while (_recentEvents.Count > 12)
        {
            _recentEvents.RemoveAt(_recentEvents.Count - 1);
        }
    }

    /// <summary>
    /// Returns a completed task at once: the alert is handled later on the UI thread, so the
    /// runtime never waits for the toast or popup.
    /// </summary>
    public Task ShowAsync(KeeperEmAlert alert, CancellationToken cancellationToken)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            AddRecentEvent(alert.Kind, alert.Title, alert.Message);

            // Only a decision alert clears the status line, only while the line is visible, and
            // only if TimeRequestActivity accepts the pair of request ids.
            if (TimeRequestActivity.IsDecision(alert.Kind) &&
                RequestStatusText.Visibility == Visibility.Visible &&
                TimeRequestActivity.DecisionClearsStatus(_requestStatusRequestId, alert.Notification?.RequestId))
            {
                HideRequestStatus("decided");
            }

            var notificationLine = $"[{DateTimeOffset.Now:h:mm tt}] {alert.Message}";

            // Keeps the six newest lines, newest first.
            _recentNotifications.Insert(0, notificationLine);
            while (_recentNotifications.Count > 6)
            {
                _recentNotifications.RemoveAt(_recentNotifications.Count - 1);
            }

            RenderCurrentState();

            // The OS toast is the primary delivery; the window popup is the fallback for
            // when the toast is ruled out.
            var probe = NotificationDeliveryProbe.Query();
            // Whether the alert counts as the last warning before a blocking lock is judged
            // against the 120-second threshold.
            var lastChanceWarning = AlertDeliveryDecision.IsLastChanceWarning(
                alert,
                FullscreenSwitchThresholdSeconds);
            FullscreenForegroundSwitcher.Result? fullscreenSwitch = null;
            // The hand-back from a fullscreen app happens before the toast, so the toast can
            // appear over the desktop.
            if (AlertDeliveryDecision.ShouldSwitchToDesktop(
                    probe.Suppression,
                    probe.OsState,
                    lastChanceWarning))
            {
                fullscreenSwitch = FullscreenForegroundSwitcher.SwitchToDesktop();
            }

            // The toast is always tried; its outcome, together with the probe, decides whether the
            // window popup is also needed.
            var toastOutcome = LockScreenToast.Show(alert.Title, alert.Message);
            WarningChime.Result? chime = null;
            if (AlertDeliveryDecision.ShouldChime(alert, FullscreenSwitchThresholdSeconds))
            {
                // After the fullscreen hand-back, so an audible chime lands over the
                // desktop the child is looking at instead of the game they lost.
                chime = WarningChime.Play();
            }

            // One id per alert joins the popup's own records to the "alert_shown" entry below.
            var alertId = Guid.NewGuid().ToString("N");
            // Stays NotNeeded when the fallback is not used, so the log tells "not needed" apart
            // from a popup that failed.
            var popupSurface = PopupOutcome.NotNeeded;
            if (AlertDeliveryDecision.ShouldShowPopupFallback(probe.Suppression, toastOutcome))
            {
                // The error style is dropped for last-chance warnings and for kind "warning",
                // compared exactly and case-sensitively. Every other kind is styled as an error.
                popupSurface = ShowAlertPopup(
                    alert.Title,
                    alert.Message,
                    isError: !lastChanceWarning && !string.Equals(alert.Kind, "warning", StringComparison.Ordinal),
                    duration: AlertPopupFallbackDuration,
                    new Dictionary<string, object?> { ["alert_id"] = alertId });
            }

            var fallbackSurface = SurfaceWitness.FallbackSurface(popupSurface);

            // Records the whole delivery chain for one alert (probe, toast, popup, fullscreen
            // switch, chime), with null for any step that did not run.
            EmTransactionLog.Write("alert_shown", "ui",
                new Dictionary<string, object?>
                {
                    ["alert_id"] = alertId,
                    ["alert_kind"] = alert.Kind,
                    ["title"] = alert.Title,
                    ["message"] = alert.Message,
                    ["notification_state"] = probe.OsStateName,
                    ["notification_state_query_ok"] = probe.OsQuerySucceeded,
                    ["app_notification_setting"] = probe.AppSetting,
                    ["toast_suppressed"] = probe.Suppressed,
                    ["toast_outcome"] = toastOutcome,
                    ["fallback_surface"] = fallbackSurface,
                    ["popup_outcome"] = SurfaceWitness.Name(popupSurface),
                    ["is_last_chance_warning"] = lastChanceWarning,
                    ["fullscreen_switch"] = fullscreenSwitch?.Outcome,
                    ["fullscreen_switch_process"] = fullscreenSwitch?.ProcessName,
                    ["fullscreen_switch_pid"] = fullscreenSwitch?.ProcessId,
                    ["fullscreen_process_still_running"] = fullscreenSwitch?.ProcessStillRunning,
                    ["fullscreen_foreground_left_game"] = fullscreenSwitch?.ForegroundLeftGame,
                    ["fullscreen_foreground_after"] = fullscreenSwitch?.ForegroundAfter,
                    ["fullscreen_foreground_target"] = fullscreenSwitch?.ForegroundTarget,
                    ["fullscreen_foreground_attach_ok"] = fullscreenSwitch?.ForegroundAttachOk,
                    ["fullscreen_foreground_set_returned"] = fullscreenSwitch?.ForegroundSetReturned,
                    ["fullscreen_foreground_set_error"] = fullscreenSwitch?.ForegroundSetError,
                    ["fullscreen_foreground_mechanism"] = fullscreenSwitch?.ForegroundMechanism,
                    ["chime"] = chime?.Outcome,
                    ["chime_output_devices"] = chime?.OutputDevices,
                    ["chime_could_be_audible"] = chime?.CouldBeAudible
                });
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Like ShowAsync, this completes at once and does the work on the UI thread. Guidance always
    /// goes to the window popup for 20 seconds, in the non-error style.
    /// </summary>
    public Task ShowGuidanceAsync(CompanionGuidanceMessage guidance, CancellationToken cancellationToken)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            var popup = ShowAlertPopup(
                guidance.Title,
                guidance.Body,
                isError: false,
                TimeSpan.FromSeconds(20),
                new Dictionary<string, object?> { ["message_id"] = guidance.MessageId });

            var (type, props) = SurfaceWitness.Guidance(guidance, popup);
            EmTransactionLog.Write(type, "ui", props);

            if (guidance.SuggestedActions.Count > 0)
            {
                // The popup has no buttons; reflect the first suggestion.
                var actionTaken = guidance.SuggestedActions[0];
                // Sends the first suggested action back as the child's answer on the thread pool.
                // If the token is cancelled during the delay or the send, the catch logs
                // "guidance_response_failed".
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(100, cancellationToken);

                        // The reply names the guidance message by its id, so the monitor can match
                        // the answer to the message.
                        await MonitorPipeClient.Client.SendAsync(new CompanionPipeRequest
                        {
                            Command = "guidance_response",
                            GuidanceResponse = new CompanionGuidanceResponse
                            {
                                MessageId = guidance.MessageId,
                                SelectedResponse = actionTaken,
                                Action = "responded"
                            }
                        }, cancellationToken);

                        EmTransactionLog.Write("guidance_response_sent", "ui", new Dictionary<string, object?>
                        {
                            ["message_id"] = guidance.MessageId,
                            ["action_taken"] = actionTaken
                        });
                    }
                    catch (Exception ex)
                    {
                        EmTransactionLog.Write("guidance_response_failed", "ui", new Dictionary<string, object?>
                        {
                            ["message_id"] = guidance.MessageId,
                            ["error"] = ex.Message
                        });
                    }
                }, cancellationToken);
            }
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// One popup window is reused. Its Closed handler clears the field, so the next call after the
    /// window closes builds a new one.
    /// </summary>
    private PopupOutcome ShowAlertPopup(
        string title,
        string message,
        bool isError,
        TimeSpan duration,
        IReadOnlyDictionary<string, object?>? joinKeys = null)
    {
        if (_alertPopup is null)
        {
            _alertPopup = new AlertPopupWindow();
            _alertPopup.Closed += (_, _) => _alertPopup = null;
        }

        return _alertPopup.ShowAlert(title, message, duration, isError, joinKeys);
    }

    /// <summary>
    /// Blocked entries count as 0 left whatever they report, and negative reports are clamped to 0.
    /// </summary>
    private static int GetRemainingSeconds(CompanionQuotaStatus status)
    {
        return IsBlockingState(status.State) ? 0 : Math.Max(0, status.RemainingSeconds);
    }

    /// <summary>
    /// Any state starting with "blocked" counts, ignoring case; for example "blocked_quota".
    /// </summary>
    private static bool IsBlockingState(string state)
    {
        return state.StartsWith("blocked", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Coarse format: 3660 → "1h 01m", 3600 → "1h 00m", 150 → "2m", 45 → "45s". Seconds are dropped
    /// once a full minute remains.
    /// </summary>
    private static string FormatDuration(int totalSeconds)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        if (ts.TotalHours >= 1)
        {
            return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m";
        }
        return ts.Minutes > 0 ? $"{ts.Minutes}m" : $"{ts.Seconds}s";
    }

    /// <summary>
    /// For limits: 5400 → "1h 30m", 7200 → "2h". Seconds are ignored, so 45 → "0m".
    /// </summary>
    private static string FormatLimitDuration(int totalSeconds)
    {
        var ts = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        var hours = (int)ts.TotalHours;
        var minutes = ts.Minutes;

        if (hours > 0)
        {
            return minutes > 0 ? $"{hours}h {minutes}m" : $"{hours}h";
        }

        return $"{minutes}m";
    }

    /// <summary>
    /// For remaining time: 1740 → "29m", 30 → "30s", 0 → "0m". Hours drop the "00m" part, so 3600 →
    /// "1h".
    /// </summary>
    private static string FormatRemainingDuration(int totalSeconds)
    {
        var clamped = Math.Max(0, totalSeconds);
        var ts = TimeSpan.FromSeconds(clamped);
        var hours = (int)ts.TotalHours;
        var minutes = ts.Minutes;
        var seconds = ts.Seconds;

        if (hours > 0)
        {
            return minutes > 0 ? $"{hours}h {minutes}m" : $"{hours}h";
        }

        if (minutes > 0)
        {
            return $"{minutes}m";
        }

        return clamped <= 0 ? "0m" : $"{seconds}s";
    }

    /// <summary>
    /// For used time: 7800 → "2 h 10 min", 30 → "&lt; 1 min", 0 → "0 min".
    /// </summary>
    private static string FormatUsageDuration(int totalSeconds)
    {
        var clamped = Math.Max(0, totalSeconds);
        var ts = TimeSpan.FromSeconds(clamped);
        var hours = (int)ts.TotalHours;
        var minutes = ts.Minutes;

        if (hours > 0)
        {
            return minutes > 0 ? $"{hours} h {minutes} min" : $"{hours} h";
        }

        if (minutes > 0)
        {
            return $"{minutes} min";
        }

        return clamped <= 0 ? "0 min" : "< 1 min";
    }

    private void InitializeHarnessDemoData()
    {
        // RenderCurrentState at the end replaces the text set on the next line: "Demo Mode"
        // matches no known prefix, so it is shown as "● Demo Mode" in amber.
        _currentStatus = "Demo Mode";
        ConnectionStatusText.Text = "● Demo Mode (Harness)";
        ReconnectButton.Visibility = Visibility.Collapsed;

        // Fills statuses directly without any pipe; the one-second tick then runs these entries
        // down through SimulateHarnessTick.
        _latestStatuses =
        [
            new CompanionQuotaStatus
            {
                // 13260 used + 4740 remaining = 18000 limit, so the hero starts at "1h 19m 00s
                // left today".
                TrackingKey = ScreenTimeDeviceKey,
                DisplayName = "Screen Time",
                DailyLimitSeconds = 18000,
                UsedSeconds = 13260,
                RemainingSeconds = 4740,
                State = "active",
                UpdatedAtUtc = DateTimeOffset.UtcNow
            },
            new CompanionQuotaStatus
            {
                TrackingKey = "group:games",
                DisplayName = "Group games",
                DailyLimitSeconds = 7200,
                UsedSeconds = 5460,
                RemainingSeconds = 1740,
                State = "active",
                UpdatedAtUtc = DateTimeOffset.UtcNow
            },
            new CompanionQuotaStatus
            {
                TrackingKey = "app:chrome",
                DisplayName = "Google Chrome",
                DailyLimitSeconds = 0,
                UsedSeconds = 7800,
                RemainingSeconds = 0,
                State = "active",
                UpdatedAtUtc = DateTimeOffset.UtcNow
            },
            new CompanionQuotaStatus
            {
                TrackingKey = "app:roblox",
                DisplayName = "Roblox",
                DailyLimitSeconds = 5400,
                UsedSeconds = 2700,
                RemainingSeconds = 2700,
                State = "idle",
                UpdatedAtUtc = DateTimeOffset.UtcNow
            },
            new CompanionQuotaStatus
            {
                TrackingKey = "app:code",
                DisplayName = "Visual Studio Code",
                DailyLimitSeconds = 0,
                UsedSeconds = 4320,
                RemainingSeconds = 0,
                State = "idle",
                UpdatedAtUtc = DateTimeOffset.UtcNow
            },
            new CompanionQuotaStatus
            {
                TrackingKey = "app:spotify",
                DisplayName = "Spotify",
                DailyLimitSeconds = 0,
                UsedSeconds = 2520,
                RemainingSeconds = 0,
                State = "idle",
                UpdatedAtUtc = DateTimeOffset.UtcNow
            },
            new CompanionQuotaStatus
            {
                TrackingKey = "app:discord",
                DisplayName = "Discord",
                DailyLimitSeconds = 3600,
                UsedSeconds = 3600,
                RemainingSeconds = 0,
                State = "blocked_quota",
                UpdatedAtUtc = DateTimeOffset.UtcNow
            }
        ];

        // Added in order, so the 15-minutes-ago warning sits above the one-hour-ago block;
        // AddRecentEvent would insert later events above both.
        _recentEvents.Add(new ActivityEventViewModel
        {
            TimestampText = DateTimeOffset.Now.AddMinutes(-15).ToString("h:mm tt"),
            IconGlyph = "⏳",
            Title = "Games Warning",
            Message = "Group games has 30 minutes left.",
            AccentBrush = LowBrush(),
            BadgeBackgroundBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 245, 166, 35))
        });

        _recentEvents.Add(new ActivityEventViewModel
        {
            TimestampText = DateTimeOffset.Now.AddHours(-1).ToString("h:mm tt"),
            IconGlyph = "⛔",
            Title = "Discord Blocked",
            Message = "Daily limit of 1 hour reached.",
            AccentBrush = OutBrush(),
            BadgeBackgroundBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 232, 76, 61))
        });

        RenderCurrentState();
    }

    /// <summary>
    /// Runs on each one-second tick in harness mode only and changes the status objects in place.
    /// Only active entries move: used goes up by 1, remaining goes down by 1 while a limit exists
    /// and time is left.
    /// </summary>
    private void SimulateHarnessTick()
    {
        foreach (var status in _latestStatuses)
        {
            if (status.State.Equals("active", StringComparison.OrdinalIgnoreCase))
            {
                status.UsedSeconds += 1;
                if (status.DailyLimitSeconds > 0 && status.RemainingSeconds > 0)
                {
                    status.RemainingSeconds = Math.Max(0, status.RemainingSeconds - 1);
                }
                // Refreshing UpdatedAtUtc keeps ExtrapolatedDeviceRemaining from subtracting the
                // elapsed time a second time on top of this tick's decrement.
                status.UpdatedAtUtc = DateTimeOffset.UtcNow;
            }
        }
    }
}
