/*
 * Body sent with a review decision, serialized as a single notes field that may be null.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record MarketplaceReviewDecisionPayload(
    [property: JsonPropertyName("notes")]
    [property: JsonProperty("notes")] string? Notes);
