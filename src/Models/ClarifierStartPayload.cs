/*
 * Request body for opening a clarifier, serialized under the same camelCase names by
 * Newtonsoft.Json and System.Text.Json. It carries only prompt content and routing details; beyond
 * the optional TaskExecutionId it has no ids, status or timestamps.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record ClarifierStartPayload
{
    [JsonProperty("taskExecutionId")]
    [JsonPropertyName("taskExecutionId")]
    public Guid? TaskExecutionId { get; init; }

    /// <summary>
    /// The required modifier makes the compiler reject any object initializer that leaves Summary,
    /// Prompt, Channel or TriggerReason unset; the remaining members are optional.
    /// </summary>
    [JsonProperty("summary")]
    [JsonPropertyName("summary")]
    public required string Summary { get; init; }

    [JsonProperty("prompt")]
    [JsonPropertyName("prompt")]
    public required string Prompt { get; init; }

    [JsonProperty("channel")]
    [JsonPropertyName("channel")]
    public required string Channel { get; init; }

    [JsonProperty("triggerReason")]
    [JsonPropertyName("triggerReason")]
    public required string TriggerReason { get; init; }

    [JsonProperty("externalReference")]
    [JsonPropertyName("externalReference")]
    public string? ExternalReference { get; init; }

    [JsonProperty("externalUrl")]
    [JsonPropertyName("externalUrl")]
    public string? ExternalUrl { get; init; }

    [JsonProperty("recipient")]
    [JsonPropertyName("recipient")]
    public string? Recipient { get; init; }

    [JsonProperty("requestedBy")]
    [JsonPropertyName("requestedBy")]
    public string? RequestedBy { get; init; }

    [JsonProperty("requestedByDisplayName")]
    [JsonPropertyName("requestedByDisplayName")]
    public string? RequestedByDisplayName { get; init; }

    /// <summary>
    /// As a record, two payloads compare equal by member values, but these dictionaries and the
    /// list compare by reference, so equal contents held in separate instances still make the
    /// payloads unequal.
    /// </summary>
    [JsonProperty("promptMetadata")]
    [JsonPropertyName("promptMetadata")]
    public Dictionary<string, string> PromptMetadata { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonProperty("evidence")]
    [JsonPropertyName("evidence")]
    public Dictionary<string, string> Evidence { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonProperty("questions")]
    [JsonPropertyName("questions")]
    public List<string> Questions { get; init; } = [];
}
