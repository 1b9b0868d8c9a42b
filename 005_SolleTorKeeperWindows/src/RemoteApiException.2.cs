using System.Net;

namespace SolleTor.Keeper.Windows;

// A non-2xx reply from the parent/cloud backend, carried with its status code. The Keeper
// console maps the code to copy; a rejected pairing code is the case that matters today (401).
public sealed class RemoteApiException : InvalidOperationException
{
    public RemoteApiException(string message, HttpStatusCode statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
