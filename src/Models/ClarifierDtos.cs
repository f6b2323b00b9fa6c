/*
 * Describes a clarifier record and its transcript as JSON that reads and writes the same under
 * Newtonsoft.Json and System.Text.Json, because every property carries both attribute kinds with
 * one identical camelCase name. ClarifierStateDto holds identifiers, status, prompt text,
 * key/value maps, questions, timestamps and an optional resolution, and nests a list of
 * ClarifierTurnDto messages. Both classes are mutable bags with no logic; collections and
 * non-nullable strings start non-null so callers can read or add without null checks.
 */
using System.Text.Json.Serialization;
using WelsaTo.Tasks.Clarifier;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed class ClarifierStateDto
{
    [JsonProperty("clarifierId")]
    [JsonPropertyName("clarifierId")]
    public Guid ClarifierId { get; set; }

    [JsonProperty("workspaceId")]
    [JsonPropertyName("workspaceId")]
    public Guid WorkspaceId { get; set; }

    [JsonProperty("taskId")]
    [JsonPropertyName("taskId")]
    public Guid TaskId { get; set; }

    /// <summary>
    /// Unlike the three ids above, this one is nullable, so a clarifier can exist without a linked
    /// execution; the non-nullable Guid ids instead read as Guid.Empty when the JSON omits them.
    /// </summary>
    [JsonProperty("taskExecutionId")]
    [JsonPropertyName("taskExecutionId")]
    public Guid? TaskExecutionId { get; set; }

    [JsonProperty("status")]
    [JsonPropertyName("status")]
    public AgentClarifierStatus Status { get; set; }

    /// <summary>
    /// Non-nullable text fields default to an empty string, so an omitted key deserializes to empty
    /// rather than null; the nullable strings below keep null to mean absent.
    /// </summary>
    [JsonProperty("triggerReason")]
    [JsonPropertyName("triggerReason")]
    public string TriggerReason { get; set; } = string.Empty;

    [JsonProperty("externalReference")]
    [JsonPropertyName("externalReference")]
    public string? ExternalReference { get; set; }

    [JsonProperty("externalUrl")]
    [JsonPropertyName("externalUrl")]
    public string? ExternalUrl { get; set; }

    [JsonProperty("recipient")]
    [JsonPropertyName("recipient")]
    public string? Recipient { get; set; }

    [JsonProperty("requestedBy")]
    [JsonPropertyName("requestedBy")]
    public string? RequestedBy { get; set; }

    [JsonProperty("requestedByDisplayName")]
    [JsonPropertyName("requestedByDisplayName")]
    public string? RequestedByDisplayName { get; set; }

    [JsonProperty("promptSummary")]
    [JsonPropertyName("promptSummary")]
    public string PromptSummary { get; set; } = string.Empty;

    [JsonProperty("promptBody")]
    [JsonPropertyName("promptBody")]
    public string PromptBody { get; set; } = string.Empty;

    [JsonProperty("channel")]
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    /// <summary>
    /// The default instance compares keys ignoring case, so setting "Source" after "source" through
    /// the indexer replaces the same entry instead of adding a second one.
    /// </summary>
    [JsonProperty("promptMetadata")]
    [JsonPropertyName("promptMetadata")]
    public Dictionary<string, string> PromptMetadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonProperty("evidence")]
    [JsonPropertyName("evidence")]
    public Dictionary<string, string> Evidence { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonProperty("questions")]
    [JsonPropertyName("questions")]
    public List<string> Questions { get; set; } = [];

    [JsonProperty("createdAt")]
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }

    [JsonProperty("updatedAt")]
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Only CreatedAt and UpdatedAt are non-nullable; the four timestamps from here on may be null,
    /// so readers must check HasValue before using them.
    /// </summary>
    [JsonProperty("responseTimeoutAt")]
    [JsonPropertyName("responseTimeoutAt")]
    public DateTimeOffset? ResponseTimeoutAt { get; set; }

    [JsonProperty("lastResponseAt")]
    [JsonPropertyName("lastResponseAt")]
    public DateTimeOffset? LastResponseAt { get; set; }

    [JsonProperty("lastAgentActionAt")]
    [JsonPropertyName("lastAgentActionAt")]
    public DateTimeOffset? LastAgentActionAt { get; set; }

    [JsonProperty("resolvedAt")]
    [JsonPropertyName("resolvedAt")]
    public DateTimeOffset? ResolvedAt { get; set; }

    [JsonProperty("resolution")]
    [JsonPropertyName("resolution")]
    public ClarifierResolutionDto? Resolution { get; set; }

    [JsonProperty("transcript")]
    [JsonPropertyName("transcript")]
    public List<ClarifierTurnDto> Transcript { get; set; } = [];
}

/// <summary>
/// One message in a clarifier transcript, typed by ClarifierTurnType and tagged with its sender,
/// channel and time.
/// </summary>
public sealed class ClarifierTurnDto
{
    [JsonProperty("type")]
    [JsonPropertyName("type")]
    public ClarifierTurnType Type { get; set; }

    [JsonProperty("actor")]
    [JsonPropertyName("actor")]
    public string Actor { get; set; } = string.Empty;

    [JsonProperty("actorDisplayName")]
    [JsonPropertyName("actorDisplayName")]
    public string? ActorDisplayName { get; set; }

    [JsonProperty("channel")]
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonProperty("message")]
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonProperty("occurredAt")]
    [JsonPropertyName("occurredAt")]
    public DateTimeOffset OccurredAt { get; set; }

    /// <summary>
    /// Keys here also compare ignoring case, matching the maps on ClarifierStateDto.
    /// </summary>
    [JsonProperty("metadata")]
    [JsonPropertyName("metadata")]
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
