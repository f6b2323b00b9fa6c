/*
 * Wraps the admin marketplace review HTTP endpoints for a command-line client: it lists reviews
 * with an optional status filter, fetches one review by id, and posts approve, request-changes or
 * reject decisions. Each request resolves its path against the caller's context base URI, gets the
 * same User-Agent, JSON Accept and optional bearer headers, and goes through the injected
 * HttpClient. A non-success response is turned into a request exception carrying the body and
 * status before any parsing happens. Successful bodies are deserialized into a private wire record
 * and copied into the CLI DTO.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelsaTo.Cli.Models;
using Microsoft.AspNetCore.WebUtilities;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Typed HTTP helper for the marketplace listing review endpoints exposed by WelsaTo.Web.
/// </summary>
public sealed class MarketplaceReviewApiClient : IMarketplaceReviewApiClient
{
    /// <summary>
    /// One shared value for every request; ApplyHeaders clears any existing User-Agent first, so
    /// this is the only product token sent.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON names from the server bind to the PascalCase
    /// record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Supplied by the caller and only used here to send requests; the class holds no other
    /// per-instance state.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="MarketplaceReviewApiClient"/> class.
    /// </summary>
    /// <param name="httpClient">Configured <see cref="HttpClient"/> used to reach the WelsaTo API.</param>
    public MarketplaceReviewApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MarketplaceListingReviewCliDto>> ListAsync(
        MarketplaceReviewApiContext context,
        string status,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null or whitespace status leaves the dictionary empty, so the request is sent with no
        // filter. Otherwise surrounding spaces are trimmed before the value is encoded.
        if (!string.IsNullOrWhiteSpace(status))
        {
            query["status"] = status.Trim();
        }

        // With an empty dictionary the path is returned unchanged; otherwise "?status=" plus the
        // URL-encoded value is appended.
        var relativePath = QueryHelpers.AddQueryString("api/admin/marketplace/reviews", query);
        // Standard relative resolution applies: a base URI whose path ends in a slash keeps its
        // last segment, otherwise that segment is replaced by this path.
        var requestUri = new Uri(context.ApiBaseUri, relativePath);

        using var requestMessage = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(requestMessage, context.AccessToken);

        using var response = await _httpClient.SendAsync(requestMessage, ct).ConfigureAwait(false);
        // Must run before the body is read, so error bodies are never parsed as review data.
        await EnsureSuccessAsync(response, "list marketplace reviews", ct).ConfigureAwait(false);

        // Only an explicit zero length short-circuits. An unknown length (null) still goes on to
        // parsing, where an empty stream would make the deserializer throw.
        if (response.Content.Headers.ContentLength == 0)
        {
            return Array.Empty<MarketplaceListingReviewCliDto>();
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var dtos = await JsonSerializer.DeserializeAsync<List<MarketplaceListingReviewDto>>(stream, SerializerOptions, ct).ConfigureAwait(false);
        // A JSON null literal or an empty array both yield an empty list rather than null.
        if (dtos is null || dtos.Count == 0)
        {
            return Array.Empty<MarketplaceListingReviewCliDto>();
        }

        var results = new List<MarketplaceListingReviewCliDto>();
        results.AddRange(dtos.Select(Map));
        return results.AsReadOnly();
    }

    /// <inheritdoc />
    public async Task<MarketplaceListingReviewCliDto> GetAsync(
        MarketplaceReviewApiContext context,
        Guid reviewId,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The "D" format gives 32 lowercase hex digits separated by hyphens, matching the route
        // segment.
        var relativePath = $"api/admin/marketplace/reviews/{reviewId:D}";
        var requestUri = new Uri(context.ApiBaseUri, relativePath);

        using var requestMessage = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(requestMessage, context.AccessToken);

        using var response = await _httpClient.SendAsync(requestMessage, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "retrieve marketplace review", ct).ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var dto = await JsonSerializer.DeserializeAsync<MarketplaceListingReviewDto>(stream, SerializerOptions, ct).ConfigureAwait(false);
        // A body of literal JSON null reaches this branch, which throws with no detail and the
        // successful status code.
        return dto is not null
            ? Map(dto)
            : throw new MarketplaceReviewCliRequestException("Marketplace review request returned an empty payload.", null, response.StatusCode);
    }

    /// <inheritdoc />
    public Task<MarketplaceListingReviewCliDto> ApproveAsync(
        MarketplaceReviewApiContext context,
        Guid reviewId,
        MarketplaceReviewDecisionPayload payload,
        CancellationToken ct)
        => SendDecisionAsync(context, reviewId, "approve", payload, ct);

    /// <inheritdoc />
    public Task<MarketplaceListingReviewCliDto> RequestChangesAsync(
        MarketplaceReviewApiContext context,
        Guid reviewId,
        MarketplaceReviewDecisionPayload payload,
        CancellationToken ct)
        => SendDecisionAsync(context, reviewId, "request-changes", payload, ct);

    /// <inheritdoc />
    public Task<MarketplaceListingReviewCliDto> RejectAsync(
        MarketplaceReviewApiContext context,
        Guid reviewId,
        MarketplaceReviewDecisionPayload payload,
        CancellationToken ct)
        => SendDecisionAsync(context, reviewId, "reject", payload, ct);

    /// <summary>
    /// Shared by the three decision methods. The action is both the final URL segment and part of
    /// the error text, so an empty 409 reply to "request-changes" reads "The request-changes
    /// marketplace review failed with 409 Conflict."
    /// </summary>
    private async Task<MarketplaceListingReviewCliDto> SendDecisionAsync(
        MarketplaceReviewApiContext context,
        Guid reviewId,
        string action,
        MarketplaceReviewDecisionPayload payload,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(payload);

        var relativePath = $"api/admin/marketplace/reviews/{reviewId:D}/{action}";
        var requestUri = new Uri(context.ApiBaseUri, relativePath);

        // JsonContent.Create with no options serializes using web defaults (camelCase names) and
        // sets a JSON content type.
        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = JsonContent.Create(payload),
        };

        ApplyHeaders(requestMessage, context.AccessToken);

        using var response = await _httpClient.SendAsync(requestMessage, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, $"{action} marketplace review", ct).ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var dto = await JsonSerializer.DeserializeAsync<MarketplaceListingReviewDto>(stream, SerializerOptions, ct).ConfigureAwait(false);

        return dto is not null
            ? Map(dto)
            : throw new MarketplaceReviewCliRequestException("Marketplace review decision returned an empty payload.", null, response.StatusCode);
    }

    /// <summary>
    /// A straight one-to-one copy with no validation; null optional fields stay null.
    /// </summary>
    private static MarketplaceListingReviewCliDto Map(MarketplaceListingReviewDto dto)
        => new()
        {
            Id = dto.Id,
            TenantId = dto.TenantId,
            ListingId = dto.ListingId,
            ListingName = dto.ListingName,
            ListingSlug = dto.ListingSlug,
            ListingSummary = dto.ListingSummary,
            SubmissionNotes = dto.SubmissionNotes,
            SubmittedBy = dto.SubmittedBy,
            SubmittedAtUtc = dto.SubmittedAtUtc,
            Status = dto.Status,
            ReviewerEmail = dto.ReviewerEmail,
            ReviewerNotes = dto.ReviewerNotes,
            CreatedAtUtc = dto.CreatedAtUtc,
            UpdatedAtUtc = dto.UpdatedAtUtc,
            ResolvedAtUtc = dto.ResolvedAtUtc,
        };

    /// <summary>
    /// Each request uses a new message, so adding Accept without clearing it leaves a single entry.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage requestMessage, string accessToken)
    {
        requestMessage.Headers.UserAgent.Clear();
        requestMessage.Headers.UserAgent.Add(UserAgent);
        requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // With a null or blank token the request is sent without an Authorization header, and the
        // server decides how to answer.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string description, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The whole raw body becomes the exception message when it has any text. For example, a
        // 404 with an empty body gives "The retrieve marketplace review failed with 404 NotFound."
        var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var message = string.IsNullOrWhiteSpace(detail)
            ? $"The {description} failed with {(int)response.StatusCode} {response.StatusCode}."
            : detail;

        throw new MarketplaceReviewCliRequestException(message, detail, response.StatusCode);
    }

    /// <summary>
    /// Mirrors the server's JSON shape. Fields missing from the payload take their default values
    /// instead of causing an error.
    /// </summary>
    private sealed record MarketplaceListingReviewDto(
        Guid Id,
        Guid TenantId,
        string ListingId,
        string ListingName,
        string? ListingSlug,
        string? ListingSummary,
        string? SubmissionNotes,
        string? SubmittedBy,
        DateTimeOffset SubmittedAtUtc,
        string Status,
        string? ReviewerEmail,
        string? ReviewerNotes,
        DateTimeOffset CreatedAtUtc,
        DateTimeOffset UpdatedAtUtc,
        DateTimeOffset? ResolvedAtUtc);
}
