/*
 * Defines a base CLI exception that carries a message only, plus two subclasses. One is for HTTP
 * failures and also keeps the raw response body as Detail along with the HttpStatusCode. The other
 * is for validation failures and adds nothing to the base.
 */
using System;
using System.Net;
using System.Text.Json.Serialization;
using WelsaTo.Core.Marketplace;

namespace WelsaTo.Cli.Services;

public class MarketplaceListingExecutionCliException : Exception
{
    public MarketplaceListingExecutionCliException(string message)
        : base(message)
    {
    }
}

public sealed class MarketplaceListingExecutionCliRequestException : MarketplaceListingExecutionCliException
{
    public MarketplaceListingExecutionCliRequestException(string message, string detail, HttpStatusCode statusCode)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string Detail { get; }

    public HttpStatusCode StatusCode { get; }
}

public sealed class MarketplaceListingExecutionCliValidationException : MarketplaceListingExecutionCliException
{
    public MarketplaceListingExecutionCliValidationException(string message)
        : base(message)
    {
    }
}
