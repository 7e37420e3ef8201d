/*
 * Carries the HTTP status together with a user-facing message, so callers can react to both.
 */
using System.Net;

namespace ELRANO.Client.Services;

public class ApiException : Exception
{
    public HttpStatusCode StatusCode { get; }

    public ApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
