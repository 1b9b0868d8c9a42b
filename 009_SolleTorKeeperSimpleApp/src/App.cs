using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.SimpleApp.Session;
using SolleTor.Keeper.SimpleApp.Views;
using SolleTor.Keeper.Windows;

namespace SolleTor.Keeper.SimpleApp;

/// <summary>
/// The setup app, built in code: creates what the pages reach through Instance and opens the page
/// that the startup route picks in one window.
/// </summary>
public sealed partial class App : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _controlsMetadata = new();

    public App()
    {
        Instance = this;
        var options = new KeeperWindowsOptions();
        var repairExecutor = new WindowsRepairExecutor();
        Session = new KeeperSession(
            new WindowsMachineSnapshotProvider(options),
            new KeeperDiagnosticAnalyzer(),
            repairExecutor,
            new FileSystemDiagnosticReportArchive(options.ResolveKeeperReportsPath()),
            new FileRepairHistoryStore());
        Orchestrator = new KeeperSetupOrchestrator(Session, RemoteClient, repairExecutor, AccountService, Journal, StateStore);
    }

    public static App Instance { get; private set; } = null!;

    public KeeperSession Session { get; }
    public KeeperRemoteClient RemoteClient { get; } = new();
    public KeeperSetupStateStore StateStore { get; } = new();
    public KeeperSetupOrchestrator Orchestrator { get; }
    public KeeperAccountMutationJournal Journal { get; } = new();
    public WindowsLocalAccountService AccountService { get; } = new();
    public WindowsParentAccountService ParentAccountService { get; } = new();
    public WindowsSessionManager SessionManager { get; } = new();
    public WindowsHandoffTaskScheduler HandoffTaskScheduler { get; } = new();
    public WindowsSetupHandoffRegistryStore HandoffRegistryStore => WindowsSetupHandoffRegistryStore.Default;
    public SetupBeacon Beacon { get; } = SetupBeacon.ForConfiguredApi();
    public Window MainWindow { get; private set; } = null!;

    /// <summary>Shows <paramref name="page"/> as the whole content of the window.</summary>
    public static void NavigateRoot(Page page) => Instance.MainWindow.Content = page;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        MainWindow = new Window { Title = "SolleTor Keeper setup" };
        if (Environment.GetCommandLineArgs().Contains(KeeperParentHandoffLogic.StartOverArgument, StringComparer.OrdinalIgnoreCase))
        {
            StartOverFromHandoff();
        }
        else
        {
            var decision = SetupStartup.Decide(this);
            Beacon.Send(SetupBeacon.LaunchEvent(decision.Route == KeeperSetupStartupRoute.Home));
            if (decision.Route == KeeperSetupStartupRoute.Home)
            {
                // Discarded task: a bind that still fails keeps the pending flag for the next start.
                _ = Orchestrator.TryCompletePendingChildSyncAsync();
            }

            Page? first = decision.Route switch
            {
                KeeperSetupStartupRoute.NeedAdminSignIn => new StandardAccountStartPage(decision, ParentAccountService.GetEnabledAdministrators()),
                KeeperSetupStartupRoute.WaitingForParent => new WaitingForParentPage(decision, WebGuardBrowserSetup.IsProcessElevated()),
                KeeperSetupStartupRoute.ResumeAsParent => new WizardPage(resumeAsParent: true),
                KeeperSetupStartupRoute.Home => new HomePage(),
                KeeperSetupStartupRoute.Wizard => new WizardPage(),
                _ => null,
            };
            if (first is null)
            {
                // An administrator without elevation: an elevated copy takes over.
                WindowsElevationHelper.TryRelaunchElevated(string.Empty);
                Exit();
                return;
            }

            NavigateRoot(first);
        }

        MainWindow.Activate();
    }

    /// <summary>Drops the pending hand-off (state, registry lease, logon task) and starts the wizard again.</summary>
    public void StartOverFromHandoff()
    {
        var state = StateStore.Load();
        KeeperParentHandoffLogic.ClearHandoffForStartOver(state);
        StateStore.Save(state);
        HandoffRegistryStore.Clear();
        HandoffRegistryStore.SignalRsReload();
        HandoffTaskScheduler.Remove();
        NavigateRoot(new WizardPage());
    }

    public IXamlType GetXamlType(Type type) => _controlsMetadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _controlsMetadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _controlsMetadata.GetXmlnsDefinitions();
}
