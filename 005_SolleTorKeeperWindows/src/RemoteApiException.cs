using System.Net;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// A failed request to the SolleTor backend, carrying the status the backend answered with.
/// </summary>
/// <remarks>
/// <para>
/// The status is what tells a caller which recovery applies. A pairing code the backend does not
/// accept comes back as 401, so <c>StatusCode</c> carries that distinction out of the client.
/// </para>
/// This lives apart from the HTTP code so a caller can be told what the status was without reaching a
/// server.
/// </remarks>
public sealed class RemoteApiException : InvalidOperationException
{
    /// <summary>
    /// The message is passed to the base exception unchanged, so callers that show Message show
    /// this text.
    /// </summary>
    public RemoteApiException(string message, HttpStatusCode statusCode) : base(message)
    {
        // Set once here and never changed, so the status keeps the value it was created with.
        StatusCode = statusCode;
    }

    /// <summary>
    /// The status code the backend answered the request with.
    /// </summary>
    public HttpStatusCode StatusCode { get; }
}
