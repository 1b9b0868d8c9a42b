/*
 * Starts the Keeper host process. Main parses command-line options, handles usage errors and help,
 * builds the host from CreateBuilder, prepares protected monitor state, and only then runs the
 * host. CreateBuilder chooses console logging or Windows-service hosting from the options, adds
 * registry overrides to configuration, and binds the Monitoring and RemoteSync sections. It then
 * registers the services, mostly as singletons, followed by the hosted services. Some services are
 * registered through factories so that one instance answers several service types, and a few
 * hosted services are added only for particular run modes.
 */
using SolleTor.Configuration;
using SolleTor.Configuration.Abstractions;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;
using SolleTor.Keeper.MR.Services;
using SolleTor.Monitor.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

internal class Program
{
    private static void Main(string[] args)
    {
        HostExecutionOptions executionOptions;

        try
        {
            // An ArgumentException from parsing prints its message and the usage text to standard
            // error and sets exit code 1; other exceptions are not caught here.
            executionOptions = HostExecutionOptions.Parse(args);
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine();
            Console.Error.WriteLine(HostExecutionOptions.UsageText);
            Environment.ExitCode = 1;
            return;
        }

        // Help prints usage to standard output and returns before any host is built, leaving the
        // exit code at 0.
        if (executionOptions.ShowHelp)
        {
            Console.WriteLine(HostExecutionOptions.UsageText);
            return;
        }

        var host = CreateBuilder(executionOptions).Build();

        try
        {
            // This runs after Build but before Run, so no hosted service starts until it succeeds.
            // On failure the error is logged under the Startup category and echoed to standard
            // error, the exit code is set to 1, and the host never runs.
            host.Services.GetRequiredService<MonitorStateSecurityInitializer>().EnsureProtectedState();
        }
        catch (Exception exception)
        {
            host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Startup")
                .LogCritical(exception, "Monitor state security initialization failed.");
            Console.Error.WriteLine(exception.Message);
            Environment.ExitCode = 1;
            return;
        }

        host.Run();
    }

    /// <summary>
    /// Registers every service of the host; Main builds and runs it.
    /// </summary>
    internal static HostApplicationBuilder CreateBuilder(HostExecutionOptions executionOptions)
    {
        // Using the application base directory as content root resolves relative configuration
        // files against the executable's folder, not the working directory. ForwardedArgs, not the
        // raw args, feed the command-line configuration source.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = executionOptions.ForwardedArgs
        });

        if (executionOptions.RunInConsole)
        {
            // Console runs drop the default providers and write one line per entry, prefixed with
            // hours, minutes and seconds.
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole(options =>
            {
                options.SingleLine = true;
                options.TimestampFormat = "HH:mm:ss ";
            });
        }

        if (!executionOptions.RunInConsole)
        {
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "SolleTor.Keeper.MR";
            });
            // Because it is registered after AddWindowsService, this is the last IHostLifetime
            // registration and is the one the host resolves.
            builder.Services.AddSingleton<IHostLifetime, SessionAwareWindowsServiceLifetime>();
        }

        // Added after the builder's default sources, anything this contributes takes precedence
        // over them for the same key.
        builder.Configuration.AddSolleTorRegistryOverrides();
        builder.Services
            .AddOptions<MonitoringOptions>()
            .Bind(builder.Configuration.GetSection("Monitoring"));
        // PostConfigure runs after the section is bound, so its values replace the bound ones.
        // Enabled comes only from the registry, whatever the RemoteSync section says, and BaseUrl
        // is the resolver's choice between the configured URL and the legacy enrolled one. The
        // delegate has no service provider, so it creates its own HklmRegistryStore.
        builder.Services
            .AddOptions<RemoteSyncOptions>()
            .Bind(builder.Configuration.GetSection("RemoteSync"))
            .PostConfigure(options =>
            {
                var remoteSyncRegistryStore = new HklmRegistryStore();
                var resolution = RemoteApiEndpointResolver.Resolve(
                    options.BaseUrl,
                    RemoteApiEndpointResolver.ReadLegacyEnrolledBaseUrl(remoteSyncRegistryStore));

                options.BaseUrl = resolution.BaseUrl;
                options.Enabled = RemoteSyncRegistryReader.ResolveEnabled(remoteSyncRegistryStore);

                // A stale legacy value is deleted from the registry, so building these options
                // writes as well as reads.
                if (resolution.LegacyValueIsStale)
                {
                    RemoteApiEndpointResolver.ClearLegacyEnrolledBaseUrl(remoteSyncRegistryStore);
                }
            });
        builder.Services.AddSingleton(executionOptions);
        builder.Services.AddSingleton<CompanionSubscriptionHub>();
        builder.Services.AddSingleton<CompanionNotificationStore>();
        builder.Services.AddSingleton<CompanionProcessCloseStore>();
        builder.Services.AddSingleton<CompanionGuidanceStore>();
        builder.Services.AddSingleton<RequestAnswerWindow>();
        builder.Services.AddSingleton<RequestDecisionRelay>();
        builder.Services.AddSingleton<MonitorDiagnostics>();
        builder.Services.AddSingleton<SystemSolleTorClock>();
        builder.Services.AddSingleton<TamperResistantClockStateStore>();
        // ServerTimeObserver gets the plain system clock, not the tamper-resistant one.
        // IServerTimeSource resolves to this same instance, which is what the tamper-resistant
        // clock below receives.
        builder.Services.AddSingleton<ServerTimeObserver>(serviceProvider =>
            new ServerTimeObserver(serviceProvider.GetRequiredService<SystemSolleTorClock>()));
        builder.Services.AddSingleton<IServerTimeSource>(serviceProvider =>
            serviceProvider.GetRequiredService<ServerTimeObserver>());
        // One TamperResistantClock instance serves the concrete type, ISolleTorClock and
        // ITamperResistantClock, so all consumers share its state.
        builder.Services.AddSingleton<TamperResistantClock>(serviceProvider =>
            new TamperResistantClock(
                serviceProvider.GetRequiredService<SystemSolleTorClock>(),
                serviceProvider.GetRequiredService<TamperResistantClockStateStore>(),
                serviceProvider.GetRequiredService<IServerTimeSource>(),
                serviceProvider.GetRequiredService<MonitorDiagnostics>(),
                serviceProvider.GetRequiredService<IOptions<MonitoringOptions>>(),
                serviceProvider.GetRequiredService<ILogger<TamperResistantClock>>()));
        builder.Services.AddSingleton<ISolleTorClock>(serviceProvider =>
            serviceProvider.GetRequiredService<TamperResistantClock>());
        builder.Services.AddSingleton<ITamperResistantClock>(serviceProvider =>
            serviceProvider.GetRequiredService<TamperResistantClock>());
        builder.Services.AddSingleton<MonitorStateSecurityInitializer>();
        builder.Services.AddSingleton<IDeviceLocker, InteractiveSessionLocker>();
        builder.Services.AddSingleton<IUserAccountManager, WindowsLocalUserManager>();
        builder.Services.AddSingleton<CoreSnapshotStore>();
        builder.Services.AddSingleton<PathPermissionRequestStore>();
        builder.Services.AddSingleton<UnknownAppCandidateStore>();
        builder.Services.AddSingleton<WebVisitObservationStore>();
        builder.Services.AddSingleton<ApprovedAppStore>();
        builder.Services.AddSingleton<AccountDisableStateStore>();
        builder.Services.AddSingleton<AccountDisableReconciler>();
        builder.Services.AddSingleton<SeenLocalAccountStore>();
        builder.Services.AddSingleton<WebGuardLivenessStore>();
        builder.Services.AddSingleton<IWebGuardNativeHostProbe, RegistryWebGuardNativeHostProbe>();
        // A factory is needed to pass the base directory. IRegistryStore is registered further
        // down, which works because the singleton is resolved on first request, after all
        // registrations are in place.
        builder.Services.AddSingleton<IManagedBrowserPolicySource>(serviceProvider =>
            new WebGuardManagedPolicySource(
                serviceProvider.GetRequiredService<IRegistryStore>(),
                AppContext.BaseDirectory));
        builder.Services.AddSingleton<ILocalAccountProbe, NetApiLocalAccountProbe>();
        builder.Services.AddSingleton<LocalAccountInventoryCollector>();
        builder.Services.AddSingleton<DeviceLockStateStore>();
        builder.Services.AddSingleton<DemoStatusWriter>();
        builder.Services.AddSingleton<DeviceLockCoordinator>();
        builder.Services.AddSingleton<SessionActivationSignal>();
        builder.Services.AddSingleton<RemoteSyncTrigger>();
        builder.Services.AddSingleton<SessionLockStateTracker>();
        builder.Services.AddSingleton<KeeperEMLauncher>();
        builder.Services.AddSingleton<ScreenTimeActivityTracker>();
        builder.Services.AddSingleton<IRegistryStore, HklmRegistryStore>();
        builder.Services.AddSingleton<WatchedAccountRegistryReconciler>();
        builder.Services.AddSingleton<RemoteDeviceIdRegistryWriter>();
        builder.Services.AddSingleton<JsonFilePolicyStore>();
        builder.Services.AddSingleton<KeeperEventOutbox>();
        builder.Services.AddSingleton<ISolleTorAccountPolicyMapper<PolicyFileDocument>, SolleTorAccountPolicyMapper>();
        builder.Services.AddSingleton<DeviceCredentialStore>();
        builder.Services.AddSingleton<EnrolledDeviceIdSource>();
        builder.Services.AddSingleton<PolicyCoreHost>();
        builder.Services.AddSingleton<ISystemRepairCommandRunner, SystemRepairCommandRunner>();
        builder.Services.AddSingleton<IRemoteDemoCommandRunner, RemoteDemoCommandRunner>();
        builder.Services.AddSingleton<RemoteSyncClient>();
        builder.Services.AddSingleton<IProcessPackageIdentityResolver, WindowsPackageIdentityResolver>();
        builder.Services.AddSingleton<IProcessInspector, WindowsProcessInspector>();
        builder.Services.AddSingleton<ISignerInspector, WindowsSignerInspector>();
        builder.Services.AddSingleton<IProcessEnforcer, ProcessEnforcer>();
        builder.Services.AddSingleton<ProcessMetadataResolver>();
        builder.Services.AddSingleton<INotificationPublisher, LoggingNotificationPublisher>();
        builder.Services.AddSingleton<EtwProcessLifecycleWatcher>();
        builder.Services.AddSingleton<WmiProcessLifecycleWatcher>();
        // The ETW and WMI watchers are registered as concrete types so they can be resolved by
        // type, while the interface resolves to the fallback watcher.
        builder.Services.AddSingleton<IProcessLifecycleWatcher, FallbackProcessLifecycleWatcher>();
        builder.Services.AddSingleton<IUserActivityProbe, WindowsUserActivityProbe>();
        builder.Services.AddSingleton<MonitorOrchestrator>();
        builder.Services.AddSingleton<IMonitorRuntime, MonitorRuntime>();
        builder.Services.AddSingleton<ICompanionServiceEndpoint, CompanionServiceEndpoint>();
        // The bounded-run service exists only when RunFor has a value. It is registered ahead of
        // the other hosted services, which the host starts in registration order.
        if (executionOptions.RunFor is not null)
        {
            builder.Services.AddHostedService<BoundedRunHostedService>();
        }
        builder.Services.AddHostedService<CompanionPipeServer>();
        builder.Services.AddHostedService<MonitoringWorker>();
        builder.Services.AddHostedService<RemoteSyncWorker>();
        builder.Services.AddHostedService<WebGuardPolicyReasserter>();
        // The fleet beacon runs only in the operating service (not in console, run-once or timed runs).
        builder.Services.AddSingleton(serviceProvider => new WebGuardBeacons(
            KeeperBeaconHostedService.CreateBeacon(serviceProvider.GetRequiredService<IOptions<RemoteSyncOptions>>().Value)));
        builder.Services.AddSingleton<WebGuardDailyStatus>();
        // WebGuardBeacons above is registered in every mode; only this hosted service depends on
        // SendsBeacons. Resolving WebGuardBeacons reads RemoteSyncOptions.Value, which runs the
        // registry-reading PostConfigure if those options are not yet built.
        if (KeeperBeaconHostedService.SendsBeacons(executionOptions))
        {
            builder.Services.AddHostedService<KeeperBeaconHostedService>();
        }

        return builder;
    }
}
