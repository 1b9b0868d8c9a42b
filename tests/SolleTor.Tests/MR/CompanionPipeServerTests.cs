using System.IO.Pipes;
using SolleTor.Keeper.MR.Services;
using SolleTor.Monitor.Contracts;
using SolleTor.Monitor.NamedPipes;
using SolleTor.Tests.NMH;

namespace SolleTor.Tests.MR;

public sealed class CompanionPipeServerTests
{
    // Off Windows the server takes the caller's user name from the socket as its id.
    private static readonly string Caller = Environment.UserName;

    [Fact]
    public async Task The_browser_bridge_hello_and_verdict_result_reach_the_liveness_store_and_the_log()
    {
        await using var mr = await MrService.StartAsync();

        await NativeMessagingHostTests.RunHostAsync(
            NativeMessagingHostTests.Frame("""{"type":"hello","browser":"chrome","extension_version":"2.1"}"""),
            NativeMessagingHostTests.Frame("""{"type":"web_verdict_result","decision_id":"d-7","host":"games.example","action":"block","outcome":"shown","browser":"chrome"}"""));

        var armed = Assert.Single(mr.Get<WebGuardLivenessStore>().GetArmedPairs());
        Assert.Equal((Caller, "chrome", "2.1"), (armed.UserSid, armed.Browser, armed.ExtensionVersion));
        Assert.Contains("\"decisionId\":\"d-7\"", await File.ReadAllTextAsync(mr.Get<MonitorDiagnostics>().FilePath));
    }

    [Fact]
    public async Task An_unknown_command_gets_the_endpoints_error_and_a_line_that_is_no_request_an_invalid_request_error()
    {
        await using var mr = await MrService.StartAsync();

        var reply = await new NamedPipeCompanionClient().SendAsync(new CompanionPipeRequest { Command = "frobnicate" }, CancellationToken.None);
        Assert.Equal("Unsupported command.", reply!.Error);

        await using var pipe = new NamedPipeClientStream(".", CompanionPipeContracts.WebGuardPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(2000);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync("{not json");
        Assert.Contains("Invalid request.", await new StreamReader(pipe).ReadLineAsync());
    }
}
