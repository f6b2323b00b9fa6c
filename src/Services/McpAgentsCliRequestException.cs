using System.Net;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents a failure that originated from the OpenMCP registry API call.
/// </summary>
public sealed class McpAgentsCliRequestException : McpAgentsCliException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="McpAgentsCliRequestException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    /// <param name="detail">Additional error detail.</param>
    /// <param name="statusCode">The HTTP status code.</param>
    public McpAgentsCliRequestException(string message, string? detail, HttpStatusCode statusCode)
        : base(message)
    {
        // Detail is null when the API returned an empty or whitespace-only body.
        Detail = detail;
        // The handler copies Message and Detail into the result; StatusCode remains available to
        // other callers.
        StatusCode = statusCode;
    }

    /// <summary>
    /// Gets detailed information about the failure (if supplied by the API).
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// Gets the HTTP status code returned by the API.
    /// </summary>
    public HttpStatusCode StatusCode { get; }
}
