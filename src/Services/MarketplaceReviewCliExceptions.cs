namespace WelsaTo.Cli.Services;

using System.Net;

/// <summary>
/// Base exception for marketplace review CLI operations.
/// </summary>
public class MarketplaceReviewCliException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MarketplaceReviewCliException"/> class.
    /// </summary>
    /// <param name="message">Error summary suitable for CLI output.</param>
    public MarketplaceReviewCliException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Represents remote request failures returned from the WelsaTo API.
/// </summary>
public sealed class MarketplaceReviewCliRequestException : MarketplaceReviewCliException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MarketplaceReviewCliRequestException"/> class.
    /// </summary>
    /// <param name="message">Summary of the failure.</param>
    /// <param name="detail">Optional server response detail.</param>
    /// <param name="statusCode">Underlying HTTP status code.</param>
    public MarketplaceReviewCliRequestException(string message, string? detail, HttpStatusCode statusCode)
        : base(message)
    {
        // Null when the failure is an empty success payload rather than an HTTP error body.
        Detail = detail;
        // Can be a 2xx code when the request succeeded but the payload could not be used.
        StatusCode = statusCode;
    }

    /// <summary>
    /// Gets the server-supplied error detail, when available.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// Gets the HTTP status returned by the WelsaTo API.
    /// </summary>
    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Represents local validation failures encountered before contacting the server.
/// </summary>
public sealed class MarketplaceReviewCliValidationException : MarketplaceReviewCliException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MarketplaceReviewCliValidationException"/> class.
    /// </summary>
    /// <param name="message">Validation message to surface to the operator.</param>
    public MarketplaceReviewCliValidationException(string message)
        : base(message)
    {
    }
}
