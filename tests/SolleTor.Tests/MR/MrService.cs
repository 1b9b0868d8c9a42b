using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SolleTor.Configuration;
using SolleTor.Configuration.Abstractions;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.MR.Options;
using SolleTor.Keeper.MR.Services;
using SolleTor.Monitor.Abstractions;

namespace SolleTor.Tests.MR;

/// <summary>
/// The MR service's companion endpoint and pipe server, registered the way Program.cs registers
/// them, over a fresh temporary data root, and started: clients reach it on the real pipe names.
/// The Windows host classes Program.cs registers and that are not built yet are
/// <see cref="AbsentWindowsHost"/> doubles. Settings are configuration keys, as in appsettings.json
/// ("Monitoring:...", "RemoteSync:..."). The pipe names are fixed, so one runs at a time.
/// </summary>
public sealed class MrService : IAsyncDisposable
{
    private readonly IHost _host;

    private MrService(IHost host) => _host = host;

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public static async Task<MrService> StartAsync(Dictionary<string, string?>? settings = null)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Monitoring:DataRootPath"] = Directory.CreateTempSubdirectory("mr").FullName
        }).AddInMemoryCollection(settings ?? []);
        builder.Configuration.AddSolleTorRegistryOverrides();
        var services = builder.Services;
        services.AddLogging();
        services.AddOptions<MonitoringOptions>().Bind(builder.Configuration.GetSection("Monitoring"));
        services.AddOptions<RemoteSyncOptions>().Bind(builder.Configuration.GetSection("RemoteSync")).PostConfigure(options =>
        {
            var registry = new HklmRegistryStore();
            options.BaseUrl = RemoteApiEndpointResolver.Resolve(options.BaseUrl, RemoteApiEndpointResolver.ReadLegacyEnrolledBaseUrl(registry)).BaseUrl;
            options.Enabled = RemoteSyncRegistryReader.ResolveEnabled(registry);
        });
        services.AddSingleton<CompanionSubscriptionHub>();
        services.AddSingleton<CompanionNotificationStore>();
        services.AddSingleton<CompanionProcessCloseStore>();
        services.AddSingleton<CompanionGuidanceStore>();
        services.AddSingleton<RequestAnswerWindow>();
        services.AddSingleton<MonitorDiagnostics>();
        services.AddSingleton<SystemSolleTorClock>();
        services.AddSingleton<TamperResistantClockStateStore>();
        services.AddSingleton(provider => new ServerTimeObserver(provider.GetRequiredService<SystemSolleTorClock>()));
        services.AddSingleton<IServerTimeSource>(provider => provider.GetRequiredService<ServerTimeObserver>());
        services.AddSingleton(provider => new TamperResistantClock(
            provider.GetRequiredService<SystemSolleTorClock>(),
            provider.GetRequiredService<TamperResistantClockStateStore>(),
            provider.GetRequiredService<IServerTimeSource>(),
            provider.GetRequiredService<MonitorDiagnostics>(),
            provider.GetRequiredService<IOptions<MonitoringOptions>>(),
            provider.GetRequiredService<ILogger<TamperResistantClock>>()));
        services.AddSingleton<ISolleTorClock>(provider => provider.GetRequiredService<TamperResistantClock>());
        services.AddSingleton<ITamperResistantClock>(provider => provider.GetRequiredService<TamperResistantClock>());
        services.AddSingleton<CoreSnapshotStore>();
        services.AddSingleton<PathPermissionRequestStore>();
        services.AddSingleton<UnknownAppCandidateStore>();
        services.AddSingleton<ApprovedAppStore>();
        services.AddSingleton<AccountDisableStateStore>();
        services.AddSingleton<AccountDisableReconciler>();
        services.AddSingleton<WebGuardLivenessStore>();
        services.AddSingleton<DeviceLockStateStore>();
        services.AddSingleton<DeviceLockCoordinator>();
        services.AddSingleton<KeeperEMLauncher>();
        services.AddSingleton<ScreenTimeActivityTracker>();
        services.AddSingleton<IRegistryStore, HklmRegistryStore>();
        services.AddSingleton<JsonFilePolicyStore>();
        services.AddSingleton<DeviceCredentialStore>();
        services.AddSingleton<EnrolledDeviceIdSource>();
        services.AddSingleton<PolicyCoreHost>();
        services.AddSingleton<RemoteSyncClient>();
        services.AddSingleton<ProcessMetadataResolver>();
        services.AddSingleton<MonitorOrchestrator>();
        services.AddSingleton<ICompanionServiceEndpoint, CompanionServiceEndpoint>();
        services.AddHostedService<CompanionPipeServer>();
        // Windows host classes still missing (InteractiveSessionLocker, WindowsLocalUserManager, ...).
        services.AddSingleton(AbsentWindowsHost.Create<IDeviceLocker>());
        services.AddSingleton(AbsentWindowsHost.Create<IUserAccountManager>());
        services.AddSingleton(AbsentWindowsHost.Create<IProcessPackageIdentityResolver>());
        services.AddSingleton(AbsentWindowsHost.Create<IProcessInspector>());
        services.AddSingleton(AbsentWindowsHost.Create<ISignerInspector>());
        services.AddSingleton(AbsentWindowsHost.Create<IProcessEnforcer>());
        services.AddSingleton(AbsentWindowsHost.Create<INotificationPublisher>());
        services.AddSingleton(AbsentWindowsHost.Create<IUserActivityProbe>());

        var host = builder.Build();
        await host.StartAsync();
        return new MrService(host);
    }

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }
}

/// <summary>
/// Stands in for a Windows host class: every call does nothing and answers no (false, null, empty,
/// a finished task).
/// </summary>
public class AbsentWindowsHost : DispatchProxy
{
    public static T Create<T>() where T : class => Create<T, AbsentWindowsHost>();

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => Answer(targetMethod!.ReturnType);

    private static object? Answer(Type type) =>
        type == typeof(Task) ? Task.CompletedTask
        : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>)
            ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GenericTypeArguments).Invoke(null, [Answer(type.GenericTypeArguments[0])])
        : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type)
        : null;
}
