/*
 * Downloads the reviewer coaching CSV export over HTTP. DownloadExportAsync builds the URI from
 * the API base and four numeric options, sets CSV and optional bearer headers, and sends a GET. A
 * non-success status becomes a ReviewerCoachingCliRequestException carrying the response body and
 * status code. On success it returns the CSV text with a file name taken from Content-Disposition
 * or derived from the workspace id.
 */
using WelsaTo.Cli.Models;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.WebUtilities;

namespace WelsaTo.Cli.Services;

public sealed class ReviewerCoachingApiClient : IReviewerCoachingApiClient
{
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");

    private readonly HttpClient _httpClient;

    public ReviewerCoachingApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ReviewerCoachingExportResult> DownloadExportAsync(
        ReviewerCoachingApiContext context,
        ResolvedReviewerCoachingOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);

        var requestUri = BuildUri(context.ApiBaseUri, options);
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(request, context.AccessToken);

        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "reviewer coaching export").ConfigureAwait(false);

        var csv = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The extended filename* value is preferred over the plain filename. Without either, the
        // name uses the workspace id in D format, e.g. reviewer-coaching-<hyphenated guid>.csv.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName
            ?? $"reviewer-coaching-{context.WorkspaceId:D}.csv";

        // Plain filename values can keep their surrounding quotes, which Trim removes.
        return new ReviewerCoachingExportResult(fileName.Trim('"'), csv);
    }

    /// <summary>
    /// Invariant culture keeps the numbers free of locale-specific separators, and AddQueryString
    /// escapes and appends them. For example, lookbackDays 30 gives
    /// export?lookbackDays=30&amp;minimumReviews=… with the other values following.
    /// </summary>
    private static Uri BuildUri(Uri apiBaseUri, ResolvedReviewerCoachingOptions options)
    {
        var query = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["lookbackDays"] = options.LookbackDays.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["minimumReviews"] = options.MinimumReviews.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["commentWordThreshold"] = options.CommentWordThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["responseTimeThresholdSeconds"] = options.ResponseTimeThresholdSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        var relativePath = QueryHelpers.AddQueryString("api/admin/reviewer-coaching/export", query);
        // The path is relative, so it is appended to a base path that ends in "/".
        return new Uri(apiBaseUri, relativePath);
    }

    private static void ApplyHeaders(HttpRequestMessage request, string? accessToken)
    {
        request.Headers.UserAgent.Clear();
        request.Headers.UserAgent.Add(UserAgent);
        request.Headers.Accept.Clear();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/csv"));

        // With a blank token no Authorization header is sent.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    /// <summary>
    /// On success it returns without reading the body. Otherwise a non-blank body becomes the
    /// exception message as is, and an empty body gets a message built from the status, e.g. a 404
    /// gives "The reviewer coaching export failed with 404 NotFound."
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string description)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        throw new ReviewerCoachingCliRequestException(
            string.IsNullOrWhiteSpace(body)
                ? $"The {description} failed with {(int)response.StatusCode} {response.StatusCode}."
                : body,
            body,
            response.StatusCode);
    }
}

/// <summary>
/// Detail keeps the raw response body, which may be empty, separately from the message, alongside
/// the HTTP status code.
/// </summary>
public sealed class ReviewerCoachingCliRequestException : Exception
{
    public ReviewerCoachingCliRequestException(string message, string? detail, System.Net.HttpStatusCode statusCode)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string? Detail { get; }
    public System.Net.HttpStatusCode StatusCode { get; }
}

public sealed class ReviewerCoachingCliValidationException : Exception
{
    public ReviewerCoachingCliValidationException(string message)
        : base(message)
    {
    }
}
