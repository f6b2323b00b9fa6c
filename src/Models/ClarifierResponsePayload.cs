/*
 * Describes one response received by the clarifier. Both System.Text.Json and Newtonsoft.Json
 * attributes map each property to the same camelCase key, and only Message must be set at
 * creation.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record ClarifierResponsePayload
{
    [JsonPropertyName("responder")]
    [JsonProperty("responder")]
    public string? Responder { get; init; }

    [JsonPropertyName("responderDisplayName")]
    [JsonProperty("responderDisplayName")]
    public string? ResponderDisplayName { get; init; }

    [JsonPropertyName("responderEmail")]
    [JsonProperty("responderEmail")]
    public string? ResponderEmail { get; init; }

    [JsonPropertyName("channel")]
    [JsonProperty("channel")]
    public string? Channel { get; init; }

    [JsonPropertyName("message")]
    [JsonProperty("message")]
    public required string Message { get; init; }

    [JsonPropertyName("receivedAt")]
    [JsonProperty("receivedAt")]
    public DateTimeOffset? ReceivedAt { get; init; }

    [JsonPropertyName("externalReference")]
    [JsonProperty("externalReference")]
    public string? ExternalReference { get; init; }

    [JsonPropertyName("metadata")]
    [JsonProperty("metadata")]
    public Dictionary<string, string?> Metadata { get; init; } = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
}
