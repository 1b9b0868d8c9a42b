/*
 * Exchanges newline-delimited JSON with a companion process over a named pipe. SendAsync opens a
 * fresh connection per request, writes one request line and reads one response line, returning
 * null for blank replies or common pipe errors. SubscribeAsync keeps its connection open after
 * sending a subscribe command and yields each response line as it arrives. Both get connection
 * settings from CreatePipe and line framing from WriteRequestAsync. The optional OnDiagnosticLog
 * callback receives progress and failure text.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using SolleTor.Monitor.Abstractions;
using SolleTor.Monitor.Contracts;

namespace SolleTor.Monitor.NamedPipes;

public sealed class NamedPipeCompanionClient : ICompanionClient
{
    private readonly string _serverName;
    private readonly string _pipeName;
    private readonly int _connectTimeoutMilliseconds;

    public Action<string>? OnDiagnosticLog { get; set; }

    public NamedPipeCompanionClient(
        string serverName = ".",
        string pipeName = CompanionPipeContracts.PipeName,
        TimeSpan? connectTimeout = null)
    {
        // Blank arguments fall back to the local machine and the contract's pipe name, and a null
        // timeout becomes 500 ms.
        _serverName = string.IsNullOrWhiteSpace(serverName) ? "." : serverName;
        _pipeName = string.IsNullOrWhiteSpace(pipeName) ? CompanionPipeContracts.PipeName : pipeName;
        _connectTimeoutMilliseconds = ToTimeoutMilliseconds(connectTimeout ?? TimeSpan.FromMilliseconds(500));
    }

    public async Task<CompanionPipeResponse?> SendAsync(
        CompanionPipeRequest request,
        CancellationToken cancellationToken)
    {
        // Errors of the four types named in the catch filter are logged and turned into null;
        // cancellation and any other exception reach the caller.
        try
        {
            await using var pipe = CreatePipe();
            await pipe.ConnectAsync(_connectTimeoutMilliseconds, cancellationToken);
            await WriteRequestAsync(pipe, request, cancellationToken);

            // leaveOpen stops disposal of the reader from closing the pipe, which the await using
            // owns; bufferSize -1 selects the default size.
            using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            var response = await reader.ReadLineAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(response))
            {
                return null;
            }

            return JsonSerializer.Deserialize(response, CompanionPipeJsonSerializerContext.Default.CompanionPipeResponse);
        }
        catch (Exception error) when (error is TimeoutException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            OnDiagnosticLog?.Invoke($"companion send failed ({error.GetType().Name}): {error.Message}");
        }

        return null;
    }

    public async IAsyncEnumerable<CompanionPipeResponse> SubscribeAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        OnDiagnosticLog?.Invoke("start connect");
        await using var pipe = CreatePipe();

        await pipe.ConnectAsync(_connectTimeoutMilliseconds, cancellationToken);
        OnDiagnosticLog?.Invoke("connected");
        await WriteRequestAsync(
            pipe,
            new CompanionPipeRequest
            {
                Command = "subscribe"
            },
            cancellationToken);

        using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        // The loop ends when the server disconnects, the caller cancels, or ReadLineAsync returns
        // null at end of stream. Unlike SendAsync, connect and parse errors here propagate to
        // whoever enumerates.
        while (pipe.IsConnected && !cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                yield break;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var message = JsonSerializer.Deserialize(line, CompanionPipeJsonSerializerContext.Default.CompanionPipeResponse);
            if (message is not null)
            {
                yield return message;
            }
        }
    }

    private NamedPipeClientStream CreatePipe()
    {
        // The Impersonation level allows the server to act under the client's identity.
        return new NamedPipeClientStream(
            _serverName,
            _pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            impersonationLevel: System.Security.Principal.TokenImpersonationLevel.Impersonation);
    }

    private static async Task WriteRequestAsync(
        Stream pipe,
        CompanionPipeRequest request,
        CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(request, CompanionPipeJsonSerializerContext.Default.CompanionPipeRequest);
        // No byte order mark is written, so the server's first line starts with the JSON text.
        // AutoFlush sends the line before the caller begins reading, and leaveOpen keeps this
        // writer's disposal from closing the pipe.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true)
        {
            AutoFlush = true
        };

        await writer.WriteLineAsync(payload.AsMemory(), cancellationToken);
    }

    /// <summary>
    /// Clamps to a positive int for ConnectAsync and rounds up. For example, zero or negative gives
    /// 1, 0.4 ms gives 1, and 1500.2 ms gives 1501.
    /// </summary>
    private static int ToTimeoutMilliseconds(TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero)
        {
            return 1;
        }

        if (timeout.TotalMilliseconds >= int.MaxValue)
        {
            return int.MaxValue;
        }

        return (int)Math.Ceiling(timeout.TotalMilliseconds);
    }
}
