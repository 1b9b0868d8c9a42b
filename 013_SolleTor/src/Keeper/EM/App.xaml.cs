/*
 * Runs the tray-resident app's lifetime, with launch switches deciding single-instance
 * enforcement, visibility and whether closing ends the process. A named session mutex admits one
 * instance. A later launch that asks for the window sets a named auto-reset event, which the first
 * instance's thread-pool wait turns into a dispatcher call to ShowMainWindow. The first instance
 * navigates a Frame to MainPage, starts its runtime and hides the window unless a show switch was
 * given. Closing the window only hides it, except after ExitFromTray or under --exit-on-close,
 * when the page is prepared for exit and the process ends.
 */
using SolleTor.Keeper.EM.Core;
using SolleTor.Keeper.EM.Views;
using SolleTor.UI;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Collections.Generic;
using System.Threading;
using H.NotifyIcon;
using System.Linq;
using Windows.Foundation.Collections;
using Windows.System;


namespace SolleTor.Keeper.EM;

    public sealed partial class App : Application
    {
        private Window? _window;
        /// <summary>
        /// Set by ExitFromTray before it closes the window, so OnAppWindowClosing lets that close
        /// through instead of cancelling it into a hide.
        /// </summary>
        private bool _exitRequested;
        /// <summary>
        /// True under --exit-on-close, which makes a window close end the process rather than hide
        /// the window.
        /// </summary>
        private bool _exitOnWindowClose;
        /// <summary>
        /// The Local\ prefix puts both named objects in the current user session's namespace, so
        /// instances in other sessions neither block nor signal this one.
        /// </summary>
        private const string SingleInstanceMutexName = "Local\\SolleTor.Keeper.EM.SingleInstance";
        private const string ShowWindowEventName = "Local\\SolleTor.Keeper.EM.ShowWindow";
        /// <summary>
        /// These live in static fields for the process lifetime, so the owned mutex and the
        /// registered wait stay rooted while the app runs.
        /// </summary>
        private static Mutex? _singleInstanceMutex;
        private static EventWaitHandle? _showWindowEvent;
        private static RegisteredWaitHandle? _showWindowWait;

        public static Window? MainWindow { get; private set; }

        public static bool AllowExit { get; private set; }

        public static bool IsHarnessDemo { get; private set; }

        public App()
        {
            this.InitializeComponent();
            this.UnhandledException += OnUnhandledException;
            System.AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        }

        private static void OnUnhandledException(
            object sender,
            Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            WriteUnhandledException("xaml", e.Exception);
        }

        private static void OnDomainUnhandledException(
            object sender,
            System.UnhandledExceptionEventArgs e)
        {
            WriteUnhandledException(
                "app_domain",
                e.ExceptionObject as Exception);
        }

        /// <summary>
        /// This only logs. An AppDomain exception object that is not an Exception arrives as null,
        /// which leaves type, message and stack trace null in the entry.
        /// </summary>
        private static void WriteUnhandledException(string source, Exception? exception)
        {
            EmTransactionLog.Write(
                "em_unhandled_exception",
                "em",
                new Dictionary<string, object?>
                {
                    ["source"] = source,
                    ["exception_type"] = exception?.GetType().FullName,
                    ["message"] = exception?.Message,
                    ["stack_trace"] = exception?.StackTrace,
                });
        }

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs e)
        {
            // Launches without a show switch open hidden into the tray; the
            // harness demo, --show-window or --open raise the window.
            bool isHarnessDemo = ContainsLaunchSwitch(
                e.Arguments,
                "--harness-demo");
            // The harness demo implies three switches at once: it skips the mutex, shows the
            // window and allows exit.
            bool bypassesSingleInstance = isHarnessDemo
                || ContainsLaunchSwitch(e.Arguments, "--ignore-mutex");
            bool showWindow = isHarnessDemo
                || ContainsLaunchSwitch(e.Arguments, "--show-window")
                || ContainsLaunchSwitch(e.Arguments, "--open");
            // The lock is checked before any window exists. A duplicate launch with a show switch
            // asks the running instance to surface, and either way the duplicate exits with code
            // 0.
            if (!bypassesSingleInstance && !TryAcquireSingleInstanceLock())
            {
                if (showWindow)
                {
                    SignalRunningInstanceToShowWindow();
                }

                Environment.Exit(0);
                return;
            }

            IsHarnessDemo = isHarnessDemo;
            _exitOnWindowClose = ContainsLaunchSwitch(e.Arguments, "--exit-on-close");
            AllowExit = isHarnessDemo
                || _exitOnWindowClose
                || ContainsLaunchSwitch(e.Arguments, "--allow-exit");
            _window = new Window();
            MainWindow = _window;
            _window.Title = "SolleTor";
            _window.SystemBackdrop = new MicaBackdrop();
            if (_window.AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsMaximizable = false;
                presenter.IsResizable = true;
            }

            // Preferred size 840x560 and minimum 780x480, in device-independent units that
            // WindowPlacement scales by DPI.
            WindowPlacement.Apply(
                _window,
                840,
                560,
                780,
                480);
            WindowBranding.ApplyAppIcon(_window);

            // A new Window has no content, so this branch creates the Frame and hooks navigation
            // failure on it.
            if (_window.Content is not Frame frame)
            {
                frame = new Frame();
                frame.NavigationFailed += OnNavigationFailed;
                _window.Content = frame;
            }

            frame.Navigate(typeof(MainPage), e.Arguments);
            if (frame.Content is MainPage mainPage)
            {
                mainPage.StartRuntime();
            }

            _window.AppWindow.Closing += OnAppWindowClosing;
            _window.Activate();
            // Only an instance that went through the lock listens, so a --ignore-mutex or harness
            // copy never answers show requests.
            if (!bypassesSingleInstance)
            {
                StartShowWindowListener();
            }

            if (!showWindow)
            {
                _window.AppWindow.Hide();
            }
        }

        /// <summary>
        /// Does nothing until OnLaunched has set MainWindow. Otherwise it restores a minimized
        /// window, then shows and focuses it.
        /// </summary>
        public static void ShowMainWindow()
        {
            if (MainWindow == null)
            {
                return;
            }

            if (MainWindow.AppWindow.Presenter is OverlappedPresenter presenter
                && presenter.State == OverlappedPresenterState.Minimized)
            {
                presenter.Restore();
            }

            MainWindow.AppWindow.Show();
            MainWindow.Activate();
        }

        public static void ExitFromTray()
        {
            if (Current is not App app)
            {
                return;
            }

            // The flag must be set before Close, or OnAppWindowClosing would cancel the close and
            // only hide the window. That handler also calls PrepareWindowContentForExit.
            app._exitRequested = true;
            app.PrepareWindowContentForExit();
            try
            {
                app._window?.Close();
                Current.Exit();
            }
            finally
            {
                // The runtime host and worker threads are not owned by the XAML
                // application object. Keep exit explicit so the process cannot
                // remain in memory behind a hidden window.
                Environment.Exit(0);
            }
        }

        private static bool TryAcquireSingleInstanceLock()
        {
            try
            {
                // acquired is false when another process in the session already owns the named
                // mutex, which sends OnLaunched down the duplicate path.
                _singleInstanceMutex = new Mutex(
                    initiallyOwned: true,
                    SingleInstanceMutexName,
                    out bool acquired);
                return acquired;
            }
            catch
            {
                // Keep startup available on systems or sessions that cannot
                // expose this user-session mutex.
                return true;
            }
        }

        private static void StartShowWindowListener()
        {
            try
            {
                // Auto-reset means each Set releases one wait and then rearms. executeOnlyOnce
                // false keeps the wait registered for repeated show requests.
                _showWindowEvent = new EventWaitHandle(
                    initialState: false,
                    EventResetMode.AutoReset,
                    ShowWindowEventName);
                _showWindowWait = ThreadPool.RegisterWaitForSingleObject(
                    _showWindowEvent,
                    static (_, timedOut) =>
                    {
                        if (timedOut)
                        {
                            return;
                        }

                        // The callback runs on a thread-pool thread, so the window work is queued
                        // onto the window's dispatcher.
                        MainWindow?.DispatcherQueue?.TryEnqueue(ShowMainWindow);
                    },
                    state: null,
                    millisecondsTimeOutInterval: Timeout.Infinite,
                    executeOnlyOnce: false);
            }
            catch
            {
                // A missing named event must not prevent runtime startup.
            }
        }

        private static void SignalRunningInstanceToShowWindow()
        {
            try
            {
                // OpenExisting throws when no instance has created the event, for example when the
                // running copy was started with --ignore-mutex.
                using var showWindowEvent = EventWaitHandle.OpenExisting(ShowWindowEventName);
                showWindowEvent.Set();
            }
            catch
            {
                // The initiating launch still exits its duplicate instance when
                // the user-session signal is unavailable.
            }
        }

        /// <summary>
        /// Matches whole tokens case-insensitively, in either the process command line or the
        /// launch Arguments split on spaces. For example, --Open matches --open, but --open=1
        /// matches nothing.
        /// </summary>
        private static bool ContainsLaunchSwitch(string arguments, string launchSwitch)
        {
            return Environment.GetCommandLineArgs().Any(arg =>
                    arg.Equals(launchSwitch, StringComparison.OrdinalIgnoreCase))
                || arguments.Split(
                        ' ',
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Any(argument =>
                        argument.Equals(launchSwitch, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// On the normal path the close is cancelled and the window hidden, so the app stays in the
        /// tray. Once an exit is under way, the page is prepared first.
        /// </summary>
        private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            if (_exitRequested || _exitOnWindowClose)
            {
                _exitRequested = true;
                PrepareWindowContentForExit();
                if (_exitOnWindowClose)
                {
                    // A copy launched to exit on close ends its process here.
                    Environment.Exit(0);
                }

                return;
            }

            args.Cancel = true;
            sender.Hide();
        }

        private void PrepareWindowContentForExit()
        {
            // Acts only when the window's Frame is showing a MainPage.
            if (_window?.Content is Frame
                { Content: MainPage page })
            {
                page.PrepareForExit();
            }
        }

        private void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            throw new InvalidOperationException(
                "Failed to load Page " + e.SourcePageType.FullName);
        }
    }
