using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Tests.NMH;

public sealed class NativeMessagingHostTests
{
    [Fact]
    public async Task Frames_reach_the_web_guard_pipe_and_verdicts_come_back_as_frames()
    {
        var received = new List<CompanionPipeRequest>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var server = ServeAsync(received, cts.Token);

        var frames = await RunHostAsync(
            Frame("""{"type":"hello","browser":"chrome","extension_version":"2.1"}"""),
            Frame("""{"type":"web_visit","host":"Games.Example.com","registrable_domain":"example.com","browser":"chrome","tab_id":7}"""));
        cts.Cancel();
        await server;

        Assert.Equal(["web_guard_liveness", "web_visit"], received.Select(request => request.Command));
        Assert.Equal("hello", received[0].WebGuardLiveness!.Kind);
        Assert.Equal("games.example.com", received[1].WebVisits![0].Host);
        var verdict = JsonDocument.Parse(Assert.Single(frames)).RootElement;
        Assert.Equal("games.example.com", verdict.GetProperty("host").GetString());
        Assert.Equal("block", verdict.GetProperty("action").GetString());
        Assert.Equal("d-1", verdict.GetProperty("decision_id").GetString());
    }

    [Fact]
    public async Task A_frame_that_does_not_parse_is_skipped_and_an_oversized_frame_ends_the_host()
    {
        var received = new List<CompanionPipeRequest>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var server = ServeAsync(received, cts.Token);

        var oversized = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(oversized, 2 * 1024 * 1024);
        var frames = await RunHostAsync(
            Frame("{not json"),
            Frame("""{"type":"web_visit","host":"a.example"}"""),
            oversized,
            Frame("""{"type":"web_visit","host":"b.example"}"""));
        cts.Cancel();
        await server;

        Assert.Equal("a.example", Assert.Single(received).WebVisits![0].Host);
        Assert.Single(frames);
    }

    internal static byte[] Frame(string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        return frame;
    }

    internal static async Task<List<string>> RunHostAsync(params byte[][] input)
    {
        var start = new ProcessStartInfo("dotnet", $"exec \"{Path.Combine(AppContext.BaseDirectory, "SolleTor.Keeper.NMH.dll")}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(start)!;
        var stderr = process.StandardError.ReadToEndAsync();
        foreach (var frame in input)
        {
            await process.StandardInput.BaseStream.WriteAsync(frame);
        }

        process.StandardInput.Close();
        var output = new MemoryStream();
        await process.StandardOutput.BaseStream.CopyToAsync(output);
        await process.WaitForExitAsync();
        await stderr;
        Assert.Equal(0, process.ExitCode);

        var frames = new List<string>();
        var bytes = output.ToArray();
        for (var offset = 0; offset < bytes.Length;)
        {
            var length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset));
            frames.Add(Encoding.UTF8.GetString(bytes, offset + 4, length));
            offset += 4 + length;
        }

        return frames;
    }

    /// <summary>
    /// Plays the service's side of the web-guard pipe: one JSON line in, one JSON line out.
    /// </summary>
    private static async Task ServeAsync(List<CompanionPipeRequest> received, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                await using var pipe = new NamedPipeServerStream(CompanionPipeContracts.WebGuardPipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(cancellationToken);
                using var reader = new StreamReader(pipe, leaveOpen: true);
                var request = JsonSerializer.Deserialize<CompanionPipeRequest>((await reader.ReadLineAsync(cancellationToken))!)!;
                received.Add(request);
                var response = new CompanionPipeResponse();
                foreach (var visit in request.WebVisits ?? [])
                {
                    response.WebVerdicts.Add(new CompanionWebVerdict { Host = visit.Host, Action = "block", DecisionId = "d-1" });
                }

                await using var writer = new StreamWriter(pipe, leaveOpen: true);
                await writer.WriteLineAsync(JsonSerializer.Serialize(response));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
