/*
 * Error types for the outcome-learning commands: a shared base, an HTTP request failure that
 * carries the status and response text, and a validation failure.
 */
using System.Net;

namespace WelsaTo.Cli.Services;

public class OutcomeLearningCliException : Exception
{
    public OutcomeLearningCliException(string message) : base(message)
    {
    }
}

public sealed class OutcomeLearningCliRequestException : OutcomeLearningCliException
{
    /// <summary>
    /// When the status is omitted, it defaults to BadRequest; Detail may be null.
    /// </summary>
    public OutcomeLearningCliRequestException(string message, string? detail, HttpStatusCode statusCode = HttpStatusCode.BadRequest)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string? Detail { get; }

    public HttpStatusCode StatusCode { get; }
}

public sealed class OutcomeLearningCliValidationException : OutcomeLearningCliException
{
    public OutcomeLearningCliValidationException(string message) : base(message)
    {
    }
}
