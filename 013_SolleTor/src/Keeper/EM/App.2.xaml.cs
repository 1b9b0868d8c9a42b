/*
 * Starts the desktop app with one window. It reads the launch switches and, unless told not to,
 * claims a per-session named mutex so that a second copy exits at once. It then builds and sizes
 * the window, navigates a Frame to MainPage and starts that page's runtime. A normal close only
 * hides the window. The app really exits only through ExitFromTray or the --exit-on-close switch,
 * and both let MainPage prepare for exit first. Unhandled exceptions from XAML and from the
 * AppDomain both go to the transaction log, each tagged with its source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolleTor.Keeper.EM.Core;
using SolleTor.Keeper.EM.Views;
using SolleTor.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;

namespace SolleTor.Keeper.EM;

public sealed partial class App : Application
{
    private Window? _window;
    /// <summary>
    /// Set before a real close so that OnAppWindowClosing lets the close through instead of hiding
    /// the window.
    /// </summary>
    private bool _exitRequested;
    private bool _exitOnWindowClose;
    /// <summary>
    /// Kept in a static field so the mutex object stays referenced, and the lock stays owned, for
    /// the life of the process.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    public static Window? MainWindow { get; private set; }
    public static bool AllowExit { get; private set; }
    public static bool IsHarnessDemo { get; private set; }

    public App()
    {
        InitializeComponent();
        UnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
    }

    private static void OnUnhandledException(object sender, global::Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        WriteUnhandledException("xaml", e.Exception);
    }

    private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        WriteUnhandledException("app_domain", e.ExceptionObject as Exception);
    }

    /// <summary>
    /// The exception is null when the AppDomain reports an object that is not an Exception; the
    /// null-conditional reads then log null for the type, message and stack.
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
                ["stack_trace"] = exception?.StackTrace
            });
    }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        var isHarnessDemo = ContainsLaunchSwitch(e.Arguments, "--harness-demo");
        // The harness demo and --ignore-mutex both skip the lock; otherwise a second instance in
        // the same session exits before any window is created.
        if (!isHarnessDemo && !ContainsLaunchSwitch(e.Arguments, "--ignore-mutex") && !TryAcquireSingleInstanceLock())
        {
            Environment.Exit(0);
            return;
        }

        IsHarnessDemo = isHarnessDemo;
        _exitOnWindowClose = ContainsLaunchSwitch(e.Arguments, "--exit-on-close");
        // True when launched with --harness-demo, --exit-on-close or --allow-exit.
        AllowExit = isHarnessDemo || _exitOnWindowClose || ContainsLaunchSwitch(e.Arguments, "--allow-exit");
        var startVisible = isHarnessDemo
            || ContainsLaunchSwitch(e.Arguments, "--show-window")
            || ContainsLaunchSwitch(e.Arguments, "--open");
        _window = new Window();
        MainWindow = _window;
        _window.Title = "SolleTor";
        _window.SystemBackdrop = new MicaBackdrop();

        if (_window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
            presenter.IsResizable = true;
        }

        // Sizes are device-independent: 840x560 is the starting size and 780x480 the minimum;
        // WindowPlacement scales these to pixels and clamps them.
        WindowPlacement.Apply(_window, 840, 560, 780, 480);
        WindowBranding.ApplyAppIcon(_window);

        if (_window.Content is not Frame frame)
        {
            frame = new Frame();
            frame.NavigationFailed += OnNavigationFailed;
            _window.Content = frame;
        }

        // The raw launch arguments go on to MainPage, and its runtime starts only if navigation
        // actually produced a MainPage.
        frame.Navigate(typeof(MainPage), e.Arguments);
        if (frame.Content is MainPage mainPage)
        {
            mainPage.StartRuntime();
        }

        _window.AppWindow.Closing += OnAppWindowClosing;
        // The window is activated even when it starts hidden and is hidden straight after, so the
        // app runs with no visible window until ShowMainWindow is called.
        _window.Activate();
        if (!startVisible)
        {
            _window.AppWindow.Hide();
        }
    }

    public static void ShowMainWindow()
    {
        if (MainWindow is null)
        {
            return;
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

        // Must be set before Close so that OnAppWindowClosing does not cancel the close.
        app._exitRequested = true;
        app.PrepareWindowContentForExit();

        try
        {
            app._window?.Close();
            Current.Exit();
        }
        finally
        {
            // Runs even if Close or Exit throws, so the process ends here in every case.
            Environment.Exit(0);
        }
    }

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_exitRequested || _exitOnWindowClose)
        {
            _exitRequested = true;
            PrepareWindowContentForExit();

            if (_exitOnWindowClose)
            {
                // With --exit-on-close the process ends at once, after MainPage has prepared for
                // exit.
                Environment.Exit(0);
            }

            return;
        }

        // An ordinary close is cancelled and the window is hidden, which keeps the app alive in
        // the background.
        args.Cancel = true;
        sender.Hide();
    }

    private void PrepareWindowContentForExit()
    {
        if (_window?.Content is not Frame frame)
        {
            return;
        }

        if (frame.Content is MainPage mainPage)
        {
            mainPage.PrepareForExit();
        }
    }

    private static bool TryAcquireSingleInstanceLock()
    {
        try
        {
            _singleInstanceMutex = new Mutex(true, "Local\\SolleTor.Keeper.EM.SingleInstance", out var createdNew);
            return createdNew;
        }
        catch
        {
            // If the mutex cannot be created, the launch goes ahead as if this were the only
            // instance.
            return true;
        }
    }

    /// <summary>
    /// Looks for the switch in the process command line and in the launch-arguments string split on
    /// spaces, ignoring case, so "--Open" matches "--open"; a match in either source is enough.
    /// </summary>
    private static bool ContainsLaunchSwitch(string arguments, string launchSwitch)
    {
        return Environment.GetCommandLineArgs().Any(arg => arg.Equals(launchSwitch, StringComparison.OrdinalIgnoreCase))
            || arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(argument => argument.Equals(launchSwitch, StringComparison.OrdinalIgnoreCase));
    }

    private void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
    {
        throw new InvalidOperationException($"Failed to load Page {e.SourcePageType.FullName}");
    }
}
