using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;
using SolleTor.Monitor.NamedPipes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The server side of the companion pipes: the EM app and the RS service connect to
/// <see cref="CompanionPipeContracts.PipeName"/>, the browser bridge (NMH) to
/// <see cref="CompanionPipeContracts.WebGuardPipeName"/>. Each connection carries one JSON request
/// line; the caller's identity is read from the pipe, the request goes to the endpoint and its
/// reply goes back as one JSON line. A <c>subscribe</c> request keeps the connection and gets a line
/// each time the endpoint's subscription yields, until either side closes.
/// </summary>
public sealed class CompanionPipeServer : BackgroundService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly ICompanionServiceEndpoint _endpoint;
    private readonly ILogger<CompanionPipeServer> _logger;

    public CompanionPipeServer(ICompanionServiceEndpoint endpoint, ILogger<CompanionPipeServer> logger)
    {
        _endpoint = endpoint;
        _logger = logger;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.WhenAll(
        ListenAsync(CompanionPipeContracts.PipeName, stoppingToken),
        ListenAsync(CompanionPipeContracts.WebGuardPipeName, stoppingToken));

    private async Task ListenAsync(string pipeName, CancellationToken stoppingToken)
    {
        _logger.LogInformation("Companion pipe server listening on {PipeName}.", pipeName);
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = CreatePipe(pipeName);
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
                // A client that left before it was accepted takes no more than its pipe instance.
                await pipe.DisposeAsync();
                continue;
            }

            // The next instance listens while this connection is served.
            _ = ServeAsync(pipe, stoppingToken);
        }
    }

    private static NamedPipeServerStream CreatePipe(string pipeName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        // The service runs as SYSTEM; the EM app and the browser bridge run as the signed-in child,
        // the RS service as SYSTEM. Users may read and write, not create instances of the pipe.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        await using var connection = pipe;
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true) { AutoFlush = true };
            var line = await reader.ReadLineAsync(stoppingToken);
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            CompanionPipeRequest? request;
            try
            {
                request = line.Length > CompanionNamedPipeMessageLimits.MaxRequestLineChars
                    ? null
                    : JsonSerializer.Deserialize<CompanionPipeRequest>(line, JsonOptions);
            }
            catch (JsonException)
            {
                request = null;
            }

            if (request is null)
            {
                await WriteAsync(writer, new CompanionPipeResponse { Error = "Invalid request." }, stoppingToken);
                return;
            }

            // Windows lets the server impersonate the caller only after it has read from the pipe.
            var context = ReadCallerContext(pipe);
            if (!string.Equals(request.Command, "subscribe", StringComparison.OrdinalIgnoreCase))
            {
                await WriteAsync(writer, await _endpoint.SendAsync(context, request, stoppingToken), stoppingToken);
                return;
            }

            using var closed = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            var watch = CancelWhenClosedAsync(reader, closed);
            try
            {
                await foreach (var response in _endpoint.SubscribeAsync(context, closed.Token))
                {
                    await WriteAsync(writer, response, closed.Token);
                }
            }
            finally
            {
                closed.Cancel();
                await watch;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Companion pipe request failed.");
        }
    }

    /// <summary>
    /// A subscriber sends nothing after its request, so the end of its input means it closed the pipe.
    /// </summary>
    private static async Task CancelWhenClosedAsync(StreamReader reader, CancellationTokenSource closed)
    {
        try
        {
            while (await reader.ReadLineAsync(closed.Token) is not null)
            {
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }

        closed.Cancel();
    }

    private static Task WriteAsync(StreamWriter writer, CompanionPipeResponse response, CancellationToken cancellationToken) =>
        writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonOptions).AsMemory(), cancellationToken);

    /// <summary>
    /// On Windows: the caller's user SID (by impersonating it), its process id, name and session.
    /// Elsewhere .NET pipes are Unix domain sockets, which give only the peer's user name: it stands
    /// for the user, and the process and session stay unknown (0, empty).
    /// </summary>
    private static CompanionClientContext ReadCallerContext(NamedPipeServerStream pipe) => OperatingSystem.IsWindows()
        ? ReadWindowsCallerContext(pipe)
        : new CompanionClientContext(pipe.GetImpersonationUserName(), 0, string.Empty, 0);

    [SupportedOSPlatform("windows")]
    private static CompanionClientContext ReadWindowsCallerContext(NamedPipeServerStream pipe)
    {
        var userSid = string.Empty;
        pipe.RunAsClient(() => userSid = WindowsIdentity.GetCurrent().User?.Value ?? string.Empty);
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId))
        {
            return new CompanionClientContext(userSid, 0, string.Empty, 0);
        }

        var sessionId = ProcessIdToSessionId(processId, out var session) ? (int)session : 0;
        return new CompanionClientContext(userSid, (int)processId, ProcessNameOf((int)processId), sessionId);
    }

    private static string ProcessNameOf(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return string.Empty;
        }
    }

    [SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint clientProcessId);

    [SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
}
