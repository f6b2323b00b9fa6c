using System;
using System.Net;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Base exception for clarifier command validation and request failures.
/// </summary>
public class ClarifierCliException : Exception
{
    /// <summary>
    /// Protected so only the derived validation and request types can be thrown.
    /// </summary>
    protected ClarifierCliException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Raised when clarifier command arguments or the source file are invalid.
/// </summary>
public sealed class ClarifierCliValidationException : ClarifierCliException
{
    public ClarifierCliValidationException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Raised when the WelsaTo API returns an error for clarifier operations.
/// </summary>
public sealed class ClarifierCliRequestException : ClarifierCliException
{
    /// <summary>
    /// Detail holds optional response-body text kept apart from the summary message; the status
    /// code is preserved for callers choosing exit behaviour.
    /// </summary>
    public ClarifierCliRequestException(string message, string? detail, HttpStatusCode statusCode)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string? Detail { get; }

    public HttpStatusCode StatusCode { get; }
}
