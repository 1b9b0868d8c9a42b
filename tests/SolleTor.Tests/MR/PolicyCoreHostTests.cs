using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SolleTor.Keeper.MR.Services;

namespace SolleTor.Tests.MR;

public sealed class PolicyCoreHostTests
{
    [Fact]
    public async Task TheEngineTakesTheLoadedPolicyAndAnswersTicksAndStatusQueries()
    {
        var options = MrTestHost.Options();
        var policyFile = Path.Combine(options.Value.DataRootPath, "state", "policies.json");
        Directory.CreateDirectory(Path.GetDirectoryName(policyFile)!);
        await File.WriteAllTextAsync(policyFile, """{ "policy_revision": 7, "policy_hash": "h7" }""");
        var diagnostics = new MonitorDiagnostics(options);
        using var host = new PolicyCoreHost(
            new JsonFilePolicyStore(options, NullLogger<JsonFilePolicyStore>.Instance, diagnostics: diagnostics),
            new CoreSnapshotStore(options),
            diagnostics,
            options,
            NullLogger<PolicyCoreHost>.Instance);

        await host.LoadPoliciesAsync("test", CancellationToken.None);
        await host.LoadPoliciesAsync("test", CancellationToken.None);
        var tick = await host.TickAsync("live_quota_check", DateTimeOffset.UtcNow, CancellationToken.None);
        var status = await host.QueryStatusAsync("S-1-5-21-7", DateTimeOffset.UtcNow, false, CancellationToken.None);

        // An unchanged reload writes no second policy_load line.
        var load = Assert.Single(
            File.ReadAllLines(diagnostics.FilePath).Select(line => JsonDocument.Parse(line).RootElement),
            line => line.GetProperty("event").GetString() == "policy_load");
        Assert.True(load.GetProperty("payload").GetProperty("policyChanged").GetBoolean());
        Assert.Equal(7, load.GetProperty("payload").GetProperty("policyRevision").GetInt64());
        Assert.Equal((true, 7L, 0), (tick.Accepted, tick.PolicyRevision, tick.Actions.Count));
        Assert.Equal(("S-1-5-21-7", 7L), (status.SubjectPlatformId, status.PolicyRevision));
    }

    [Fact]
    public async Task A_failed_first_start_still_restores_the_saved_snapshot_and_a_disposed_host_creates_no_new_engine()
    {
        var options = MrTestHost.Options();
        var snapshotStore = new CoreSnapshotStore(options);
        await snapshotStore.SaveAsync(
            """{ "locked_subjects": [ { "subject_platform_id": "S-1-5-21-7", "locked_at_utc": "2026-12-17T08:00:00Z" } ] }""",
            CancellationToken.None);
        var diagnostics = new MonitorDiagnostics(options);
        var host = new PolicyCoreHost(
            new JsonFilePolicyStore(options, NullLogger<JsonFilePolicyStore>.Instance, diagnostics: diagnostics),
            snapshotStore,
            diagnostics,
            options,
            NullLogger<PolicyCoreHost>.Instance);

        // The diagnostics file can't be written, so the engine's start fails once.
        Directory.CreateDirectory(diagnostics.FilePath);
        await Assert.ThrowsAnyAsync<Exception>(() => host.TickAsync("live_quota_check", DateTimeOffset.UtcNow, CancellationToken.None));
        Directory.Delete(diagnostics.FilePath);
        var snapshot = await host.GetSnapshotAsync(CancellationToken.None);

        host.Dispose();
        Assert.Equal("S-1-5-21-7", Assert.Single(snapshot!.LockedSubjects).SubjectPlatformId);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => host.TickAsync("usage_flush", DateTimeOffset.UtcNow, CancellationToken.None));
    }
}
