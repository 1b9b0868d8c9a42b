using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolleTor.Keeper.App.Views;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Windows;

namespace SolleTor.Keeper.App;

/// <summary>
/// The Keeper app: creates the session and the remote client that the pages reach through
/// Instance, and opens the window whose frame shows ShellPage.
/// </summary>
public sealed partial class App : Application
{
    public App()
    {
        InitializeComponent();
        Instance = this;
        var options = new KeeperWindowsOptions();
        Session = new KeeperSession(
            new WindowsMachineSnapshotProvider(options),
            new KeeperDiagnosticAnalyzer(),
            new WindowsRepairExecutor(),
            new FileSystemDiagnosticReportArchive(options.ResolveKeeperReportsPath()),
            new FileRepairHistoryStore());
    }

    public static App Instance { get; private set; } = null!;

    public KeeperSession Session { get; }

    public KeeperRemoteClient RemoteClient { get; } = new();

    public Window MainWindow { get; private set; } = null!;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The pages find ShellPage as the content of this frame to switch the menu.
        var frame = new Frame();
        MainWindow = new Window { Title = "SolleTor Keeper", Content = frame };
        frame.Navigate(typeof(ShellPage));
        MainWindow.Activate();
    }
}
