/*
 * Defines two shapes of the same clarifier resolution data, both with the same JSON field names.
 * One is a mutable class with setters, and the other is an immutable record whose Outcome must be
 * set when it is created. Every property has both a System.Text.Json and a Newtonsoft.Json name
 * attribute, so either serializer reads and writes the same camelCase keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using WelsaTo.Tasks.Clarifier;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Settable counterpart of ClarifierResolutionPayload. No property is required, so a new instance
/// starts with Outcome at the enum's default value and every nullable field set to null.
/// </summary>
public sealed class ClarifierResolutionDto
{
    [JsonPropertyName("outcome")]
    [JsonProperty("outcome")]
    public ClarifierResolutionOutcome Outcome { get; set; }

    [JsonPropertyName("notes")]
    [JsonProperty("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("actor")]
    [JsonProperty("actor")]
    public string? Actor { get; set; }

    [JsonPropertyName("actorDisplayName")]
    [JsonProperty("actorDisplayName")]
    public string? ActorDisplayName { get; set; }

    [JsonPropertyName("actorEmail")]
    [JsonProperty("actorEmail")]
    public string? ActorEmail { get; set; }

    [JsonPropertyName("occurredAt")]
    [JsonProperty("occurredAt")]
    public DateTimeOffset? OccurredAt { get; set; }

    [JsonPropertyName("followUpMessage")]
    [JsonProperty("followUpMessage")]
    public string? FollowUpMessage { get; set; }

    [JsonPropertyName("followUpChannel")]
    [JsonProperty("followUpChannel")]
    public string? FollowUpChannel { get; set; }

    [JsonPropertyName("metadata")]
    [JsonProperty("metadata")]
    public Dictionary<string, string?> Metadata { get; set; } = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Because this is a record, equality compares Metadata by reference. Two payloads holding equal
/// but separate dictionaries are therefore not equal. The required Outcome must be set in every
/// object initializer.
/// </summary>
public sealed record ClarifierResolutionPayload
{
    [JsonPropertyName("outcome")]
    [JsonProperty("outcome")]
    public required ClarifierResolutionOutcome Outcome { get; init; }

    [JsonPropertyName("notes")]
    [JsonProperty("notes")]
    public string? Notes { get; init; }

    [JsonPropertyName("actor")]
    [JsonProperty("actor")]
    public string? Actor { get; init; }

    [JsonPropertyName("actorDisplayName")]
    [JsonProperty("actorDisplayName")]
    public string? ActorDisplayName { get; init; }

    [JsonPropertyName("actorEmail")]
    [JsonProperty("actorEmail")]
    public string? ActorEmail { get; init; }

    [JsonPropertyName("occurredAt")]
    [JsonProperty("occurredAt")]
    public DateTimeOffset? OccurredAt { get; init; }

    [JsonPropertyName("followUpMessage")]
    [JsonProperty("followUpMessage")]
    public string? FollowUpMessage { get; init; }

    [JsonPropertyName("followUpChannel")]
    [JsonProperty("followUpChannel")]
    public string? FollowUpChannel { get; init; }

    [JsonPropertyName("metadata")]
    [JsonProperty("metadata")]
    public Dictionary<string, string?> Metadata { get; init; } = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
}
