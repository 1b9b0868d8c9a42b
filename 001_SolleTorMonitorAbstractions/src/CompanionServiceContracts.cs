/*
 * Defines both sides of the companion pipe exchange. The endpoint receives each request or
 * subscription together with a client context. The client sends requests and streams responses
 * without one.
 */
using SolleTor.Monitor.Contracts;

namespace SolleTor.Monitor.Abstractions;

public interface ICompanionServiceEndpoint
{
    Task<CompanionPipeResponse> SendAsync(CompanionClientContext context, CompanionPipeRequest request, CancellationToken cancellationToken);

    IAsyncEnumerable<CompanionPipeResponse> SubscribeAsync(CompanionClientContext context, CancellationToken cancellationToken);
}

public interface ICompanionClient
{
    /// <summary>
    /// Optional sink for diagnostic text; null means no handler is attached.
    /// </summary>
    Action<string>? OnDiagnosticLog { get; set; }

    Task<CompanionPipeResponse> SendAsync(CompanionPipeRequest request, CancellationToken cancellationToken);

    IAsyncEnumerable<CompanionPipeResponse> SubscribeAsync(CancellationToken cancellationToken);
}
