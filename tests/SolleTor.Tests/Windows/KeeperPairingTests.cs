using System.Net;
using SolleTor.Keeper.Windows;

namespace SolleTor.Tests.Windows;

public sealed class KeeperPairingTests(RemoteApiStubFixture stub) : IClassFixture<RemoteApiStubFixture>
{
    private (RemoteApiStub.RemoteApiState.Parent Parent, string Code) NewCode(TimeSpan lifetime)
    {
        var parent = stub.State.ParentOf(stub.State.SignUp($"{Guid.NewGuid():N}@example.com", "Parent", "pw"))!;
        return (parent, stub.State.CreatePairingCode(parent, lifetime));
    }

    [Fact]
    public async Task ClaimedCodeIsPolledUntilApprovedAndTheKeySignedCheckFindsThePairing()
    {
        var (parent, code) = NewCode(TimeSpan.FromMinutes(10));
        var client = new KeeperRemoteClient();

        var claim = await client.ClaimPairingAsync(code[..3] + "-" + code[3..], "kid-pc", stub.BaseUrl);
        var waiting = await client.PollPairingStatusAsync(claim.ClaimToken, "kid-pc", stub.BaseUrl);
        Assert.Null(stub.State.Decide(parent, code, approve: true, childId: null));
        var approved = await client.PollPairingStatusAsync(claim.ClaimToken, "kid-pc", stub.BaseUrl);
        var check = await client.CheckPairingAsync(apiBaseUrl: stub.BaseUrl);

        Assert.Equal(("claimed_pending_approval", false), (waiting.Status, waiting.IsApproved));
        Assert.True(approved.IsApproved);
        Assert.Equal("kid-pc", stub.State.FindDevice(approved.DeviceId!)!.Name);
        Assert.Equal(("paired", approved.DeviceId), (check.Status, check.DeviceId));
    }

    [Fact]
    public async Task ACodeTheServiceDoesNotKnowIsRefusedWithItsStatus()
    {
        var refused = await Assert.ThrowsAsync<RemoteApiException>(
            () => new KeeperRemoteClient().ClaimPairingAsync("1234567", apiBaseUrl: stub.BaseUrl));

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Theory]
    [InlineData("approve", PairingWaitOutcome.Approved)]
    [InlineData("reject", PairingWaitOutcome.Rejected)]
    [InlineData("expire", PairingWaitOutcome.NotFound)]
    public async Task ApprovalWaitEndsWithTheParentsDecisionOrTheCodesExpiry(string ending, PairingWaitOutcome expected)
    {
        var (parent, code) = NewCode(TimeSpan.FromSeconds(ending == "expire" ? 1 : 600));
        var client = new KeeperRemoteClient();
        await client.ClaimPairingAsync(code, apiBaseUrl: stub.BaseUrl);
        var checks = 0;

        var outcome = await PairingApprovalWait.RunAsync(
            () =>
            {
                checks++;
                return client.CheckPairingAsync(apiBaseUrl: stub.BaseUrl);
            },
            async _ =>
            {
                if (ending == "expire")
                {
                    await Task.Delay(600);
                }
                else if (checks == 1)
                {
                    stub.State.Decide(parent, code, ending == "approve", childId: null);
                }
            },
            pollLimit: 5);

        Assert.Equal(expected, outcome);
        Assert.True(checks >= 2, "the first check saw the code still pending");
    }
}
