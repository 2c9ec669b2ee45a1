/*
 * Exception for Cyrafen API failures that carries the HTTP status code and, when there is one, an
 * error code alongside the message.
 */
using System.Net;

namespace NorbeVio.Service.Api;

public sealed class CyrafenApiException : Exception
{
    public CyrafenApiException(HttpStatusCode statusCode, string message, string? errorCode = null)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public HttpStatusCode StatusCode { get; }
    public string? ErrorCode { get; }
}
