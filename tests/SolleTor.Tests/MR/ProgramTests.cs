using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SolleTor.Keeper.MR.Models;
using SolleTor.Keeper.MR.Options;

namespace SolleTor.Tests.MR;

/// <summary>The MR service's start: its command line, its host and a one-shot run.</summary>
public sealed class ProgramTests
{
    private const string ChildSid = "S-1-5-21-1-2-3-1001";

    [Fact]
    public async Task HelpPrintsTheUsage()
    {
        var (exitCode, output) = await RunServiceAsync("--help");

        Assert.Equal(0, exitCode);
        Assert.Contains(HostExecutionOptions.UsageText, output);
    }

    [Fact]
    public void HostResolvesEveryRegisteredService()
    {
        var dataRoot = Directory.CreateTempSubdirectory("mr").FullName;
        var builder = MrService.CreateBuilder("--run-for-seconds", "5", $"--Monitoring:DataRootPath={dataRoot}");
        var serviceTypes = builder.Services.Select(descriptor => descriptor.ServiceType)
            .Where(type => !type.IsGenericTypeDefinition)
            .Distinct()
            .ToList();

        using var host = builder.Build();

        Assert.All(serviceTypes, type => Assert.NotEmpty(host.Services.GetServices(type)));
    }

    [Fact]
    public async Task OnceLoadsThePolicyIntoTheEngineAndWritesDiagnostics()
    {
        var dataRoot = Directory.CreateTempSubdirectory("mr").FullName;
        Directory.CreateDirectory(Path.Combine(dataRoot, "state"));
        File.WriteAllText(Path.Combine(dataRoot, "state", "policies.json"), JsonSerializer.Serialize(new PolicyFileDocument
        {
            ChildPolicies = [new ChildPolicyEntry { UserSid = ChildSid, Policies = [new AppPolicy { App = "game.exe", DailyLimitMinutes = 30 }] }]
        }));

        var (exitCode, _) = await RunServiceAsync("--once", $"--Monitoring:DataRootPath={dataRoot}", "--Monitoring:EnableWmiProcessStartWatcher=false");

        Assert.Equal(0, exitCode);
        var events = File.ReadAllLines(Path.Combine(dataRoot, "logs", "monitor.jsonl"))
            .Select(line => JsonDocument.Parse(line).RootElement)
            .ToList();
        var policyLoad = Assert.Single(events, entry => entry.GetProperty("event").GetString() == "policy_load");
        Assert.Equal(1, policyLoad.GetProperty("payload").GetProperty("appCount").GetInt32());
        Assert.Contains(events, entry => entry.GetProperty("event").GetString() == "worker_stopped");
        Assert.DoesNotContain(events, entry => entry.GetProperty("event").GetString() is "worker_failed" or "worker_tick_failed");
    }

    private static async Task<(int ExitCode, string Output)> RunServiceAsync(params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SolleTor.Keeper.MR.dll"));
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        return (process.ExitCode, await output + await error);
    }
}
