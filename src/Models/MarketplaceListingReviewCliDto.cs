/*
 * Carries one marketplace listing review record as exchanged with the API. Each property maps to
 * the same camelCase JSON name under both System.Text.Json and Newtonsoft.Json. All properties are
 * init-only, so a record is fixed once it is built or deserialized, and a changed copy comes from
 * a with expression.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record MarketplaceListingReviewCliDto
{
    /// <summary>
    /// Both attribute sets are needed because each serializer reads only its own. Renaming one
    /// without the other makes the two libraries disagree on the wire name.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonProperty("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("tenantId")]
    [JsonProperty("tenantId")]
    public Guid TenantId { get; init; }

    [JsonPropertyName("listingId")]
    [JsonProperty("listingId")]
    public string ListingId { get; init; } = string.Empty;

    [JsonPropertyName("listingName")]
    [JsonProperty("listingName")]
    public string ListingName { get; init; } = string.Empty;

    [JsonPropertyName("listingSlug")]
    [JsonProperty("listingSlug")]
    public string ListingSlug { get; init; } = string.Empty;

    [JsonPropertyName("listingSummary")]
    [JsonProperty("listingSummary")]
    public string? ListingSummary { get; init; }

    [JsonPropertyName("submissionNotes")]
    [JsonProperty("submissionNotes")]
    public string? SubmissionNotes { get; init; }

    [JsonPropertyName("submittedBy")]
    [JsonProperty("submittedBy")]
    public string SubmittedBy { get; init; } = string.Empty;

    [JsonPropertyName("submittedAtUtc")]
    [JsonProperty("submittedAtUtc")]
    public DateTimeOffset SubmittedAtUtc { get; init; }

    /// <summary>
    /// Status is a plain string rather than an enum, so any value the server sends is accepted
    /// as-is; it defaults to empty when absent.
    /// </summary>
    [JsonPropertyName("status")]
    [JsonProperty("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("reviewerEmail")]
    [JsonProperty("reviewerEmail")]
    public string? ReviewerEmail { get; init; }

    [JsonPropertyName("reviewerNotes")]
    [JsonProperty("reviewerNotes")]
    public string? ReviewerNotes { get; init; }

    [JsonPropertyName("createdAtUtc")]
    [JsonProperty("createdAtUtc")]
    public DateTimeOffset CreatedAtUtc { get; init; }

    [JsonPropertyName("updatedAtUtc")]
    [JsonProperty("updatedAtUtc")]
    public DateTimeOffset UpdatedAtUtc { get; init; }

    [JsonPropertyName("resolvedAtUtc")]
    [JsonProperty("resolvedAtUtc")]
    public DateTimeOffset? ResolvedAtUtc { get; init; }
}
