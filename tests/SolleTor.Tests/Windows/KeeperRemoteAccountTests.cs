using System.Net;
using SolleTor.Keeper.DeviceIdentity;
using SolleTor.Keeper.Windows;

namespace SolleTor.Tests.Windows;

public sealed class KeeperRemoteAccountTests(RemoteApiStubFixture stub) : IClassFixture<RemoteApiStubFixture>
{
    private const string Password = "correct horse";
    private const string SidA = "S-1-5-21-1-2-3-1001";
    private const string SidB = "S-1-5-21-1-2-3-1002";
    private readonly string _email = $"{Guid.NewGuid():N}@example.com";

    private KeeperRemoteParentAccountRequest Account(string password = Password) =>
        new() { ApiBaseUrl = stub.BaseUrl, Email = _email, Password = password, DisplayName = "Parent", AcceptTerms = true };

    private async Task<(string DeviceId, string AccessToken)> EnrollAsync()
    {
        await new KeeperRemoteClient().CreateParentAccountAsync(Account());
        var enrolled = await new KeeperRemoteClient().LoginAndEnrollAsync(new KeeperRemoteEnrollmentRequest
        {
            ApiBaseUrl = stub.BaseUrl,
            Email = _email,
            Password = Password,
            ChildWindowsSids = [SidA],
            ChildNicknames = new Dictionary<string, string> { [SidA] = "Ann" }
        });
        return (enrolled.DeviceId, stub.State.FindDevice(enrolled.DeviceId)!.AccessToken);
    }

    /// <summary>A client whose stored credential yields the given access tokens, one per read.</summary>
    private KeeperRemoteClient DeviceClient(string deviceId, string[] accessTokens, double minutesLeft = 10)
    {
        var reads = 0;
        return new KeeperRemoteClient(
            new DeviceCredentialStore(),
            () => new DeviceCredentialRecord
            {
                DeviceId = deviceId,
                AccessToken = accessTokens[Math.Min(reads++, accessTokens.Length - 1)],
                AccessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(minutesLeft),
                RefreshToken = "refresh"
            },
            () => new KeeperRemoteSettingsSnapshot { ApiBaseUrl = stub.BaseUrl, Enabled = true, DeviceId = deviceId, ChildWindowsSids = [SidA] });
    }

    [Fact]
    public async Task ParentSignsUpOutAndBackInWhileAWrongPasswordIsRefused()
    {
        var client = new KeeperRemoteClient();

        await client.CreateParentAccountAsync(Account());
        Assert.True(client.HasParentSession);
        await client.EndParentSessionAsync();
        Assert.False(client.HasParentSession);
        var refused = await Assert.ThrowsAsync<RemoteApiException>(() => client.SignInParentAccountAsync(Account("wrong")));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.False(client.HasParentSession);
        await client.SignInParentAccountAsync(Account());
        Assert.True(client.HasParentSession);
    }

    [Fact]
    public async Task ParentCreatesAndListsChildrenAndReadsTheirWebMonitoringLevel()
    {
        var client = new KeeperRemoteClient();
        await client.CreateParentAccountAsync(Account());

        var sam = await client.CreateChildAsync(" Sam ");
        var roster = await client.ListChildrenAsync();
        var levels = await client.ReadWebMonitoringLevelsAsync([.. roster, new KeeperRemoteChildSummary { Id = "chd_unknown" }]);

        Assert.Equal([(sam.Id, "Sam")], roster.Select(child => (child.Id, child.DisplayName)));
        // A level the service does not give (here a 404) stays unknown instead of failing the roster.
        Assert.Equal(["sites", ""], levels.Select(child => child.WebMonitoring));
    }

    [Fact]
    public async Task EnrolledDeviceBindsAnotherChildAccountAndListsBoth()
    {
        var (deviceId, token) = await EnrollAsync();
        var device = DeviceClient(deviceId, [token]);

        var bind = await device.BindChildrenAsync(
            [SidB],
            new Dictionary<string, string> { [SidB] = "Ben" },
            new Dictionary<string, string>(),
            new Dictionary<string, string> { [SidB] = "off" });
        var bound = await device.ListBoundChildrenAsync();

        Assert.Equal([SidB], bind.ChildIdsBySid.Keys);
        Assert.Equal(
            [("Ann", SidA, "sites"), ("Ben", SidB, "off")],
            bound.Select(child => (child.DisplayName, child.PrimaryPlatformId, child.WebMonitoring)).OrderBy(child => child.DisplayName));
    }

    [Fact]
    public async Task DueSafeguardReportIsSentOnlyWithAFreshDeviceToken()
    {
        var (deviceId, token) = await EnrollAsync();
        var state = new KeeperSafeguardReportState();
        state.Record(new KeeperRemoteStatusReport { EventKind = "accessibility_files_replaced", Severity = "critical", Summary = "Sticky keys replaced." });
        var report = state.TakeDue(TimeSpan.Zero)!;

        var stale = await DeviceClient(deviceId, [token], minutesLeft: 0).ReportSafeguardAsync(report);
        var sent = await DeviceClient(deviceId, [token]).ReportSafeguardAsync(report);

        Assert.True(stale.Skipped);
        Assert.True(sent.Succeeded);
        var received = Assert.Single(stub.State.FindDevice(deviceId)!.Reports);
        Assert.Equal(report.ReportId, received.GetProperty("report_id").GetString());
        Assert.Equal("critical", received.GetProperty("overall_health").GetString());
    }

    [Fact]
    public async Task ARejectedDeviceTokenIsRetriedOnceWithAFresherStoredOne()
    {
        var (deviceId, token) = await EnrollAsync();

        var bound = await DeviceClient(deviceId, ["revoked", token]).ListBoundChildrenAsync();
        var stuck = await Assert.ThrowsAsync<InvalidOperationException>(() => DeviceClient(deviceId, ["revoked"]).ListBoundChildrenAsync());

        Assert.Equal(SidA, Assert.Single(bound).PrimaryPlatformId);
        Assert.Contains("rejected", stuck.Message);
    }
}
