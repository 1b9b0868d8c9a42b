using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RemoteApiStub;
using SolleTor.Keeper.MR.Options;
using SolleTor.Keeper.MR.Services;

namespace SolleTor.Tests.MR;

/// <summary>
/// The MR service's host as Program.CreateBuilder builds it in console mode, over a fresh temporary
/// data root, with only its pipe server started: clients reach it on the real pipe names. Settings
/// are configuration switches, as on the service's command line ("--Monitoring:...=..."). The pipe
/// names are fixed, so one runs at a time.
/// </summary>
public sealed class MrService : IAsyncDisposable
{
    private readonly IHost _host;

    private MrService(IHost host) => _host = host;

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    /// <summary>Program.CreateBuilder (internal to the service) called with the given arguments.</summary>
    public static HostApplicationBuilder CreateBuilder(params string[] args) =>
        (HostApplicationBuilder)typeof(HostExecutionOptions).Assembly.GetType("Program")!
            .GetMethod("CreateBuilder", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [HostExecutionOptions.Parse(args)])!;

    /// <summary>
    /// The console host over a fresh temporary data root, the settings as switches, and of its
    /// hosted services only <paramref name="worker"/>.
    /// </summary>
    public static HostApplicationBuilder CreateBuilder(Type worker, Dictionary<string, string?>? settings = null)
    {
        var builder = CreateBuilder(
        [
            "--console",
            $"--Monitoring:DataRootPath={Directory.CreateTempSubdirectory("mr").FullName}",
            .. (settings ?? []).Select(setting => $"--{setting.Key}={setting.Value}")
        ]);
        foreach (var other in builder.Services.Where(service => service.ServiceType == typeof(IHostedService) && service.ImplementationType != worker).ToList())
        {
            builder.Services.Remove(other);
        }

        return builder;
    }

    public static async Task<MrService> StartAsync(Dictionary<string, string?>? settings = null)
    {
        var host = CreateBuilder(typeof(CompanionPipeServer), settings).Build();
        await host.StartAsync();
        return new MrService(host);
    }

    /// <summary>A new parent's device in the remote stand-in, enrolled with one child account.</summary>
    public static RemoteApiState.Device Enroll(RemoteApiState state, string childSid)
    {
        var parent = state.ParentOf(state.SignUp($"{Guid.NewGuid():N}@example.com", "Parent", "secret"))!;
        var tokens = JsonSerializer.SerializeToElement(state.Enroll(parent, new BindRequest("pc", "pem", [childSid], null, null, null)));
        return state.FindDevice(tokens.GetProperty("DeviceId").GetString()!)!;
    }

    /// <summary>The settings that point the service's remote sync at the stand-in as this device.</summary>
    public static Dictionary<string, string?> RemoteSync(string baseUrl, RemoteApiState.Device device) => new()
    {
        ["RemoteSync:BaseUrl"] = baseUrl,
        ["RemoteSync:DeviceId"] = device.Id,
        ["RemoteSync:AccessToken"] = device.AccessToken
    };

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }
}
