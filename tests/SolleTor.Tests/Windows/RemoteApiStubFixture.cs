using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RemoteApiStub;

namespace SolleTor.Tests.Windows;

/// <summary>Runs the remote API stand-in in-process on a free port of 127.0.0.1.</summary>
public sealed class RemoteApiStubFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    public RemoteApiState State => _app!.Services.GetRequiredService<RemoteApiState>();

    public async Task InitializeAsync()
    {
        _app = RemoteApi.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.Single();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}
