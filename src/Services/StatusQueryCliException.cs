/*
 * Exception types for the status query CLI: a base type, a validation subtype, and a request
 * subtype that also carries an HTTP status code and optional detail text.
 */
using System;
using System.Net;

namespace WelsaTo.Cli.Services;

public class StatusQueryCliException : Exception
{
    public StatusQueryCliException()
    {
    }

    public StatusQueryCliException(string message) : base(message)
    {
    }

    public StatusQueryCliException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

public sealed class StatusQueryCliValidationException : StatusQueryCliException
{
    public StatusQueryCliValidationException(string message) : base(message)
    {
    }
}

public sealed class StatusQueryCliRequestException : StatusQueryCliException
{
    public StatusQueryCliRequestException(string message, string? detail, HttpStatusCode statusCode) : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Optional extra text, such as a failed response body; may be null.
    /// </summary>
    public string? Detail { get; }

    public HttpStatusCode StatusCode { get; }
}
