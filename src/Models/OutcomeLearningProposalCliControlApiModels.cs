/*
 * Defines the JSON shapes of outcome-learning proposals and of the body that carries a decision
 * reason. Every property has both a System.Text.Json name and a Newtonsoft.Json name, so either
 * serializer reads and writes the same camelCase field names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Status is a plain string rather than an enum. StatusUpdatedBy, StatusReason and ExpiresAt are
/// nullable, so a proposal may have no status actor, no reason and no expiry.
/// </summary>
public sealed record OutcomeLearningProposalCliDto(
    [property: JsonPropertyName("id")] [property: JsonProperty("id")] Guid Id,
    [property: JsonPropertyName("workspaceId")] [property: JsonProperty("workspaceId")] Guid WorkspaceId,
    [property: JsonPropertyName("agentId")] [property: JsonProperty("agentId")] string AgentId,
    [property: JsonPropertyName("decisionKey")] [property: JsonProperty("decisionKey")] string DecisionKey,
    [property: JsonPropertyName("action")] [property: JsonProperty("action")] string Action,
    [property: JsonPropertyName("title")] [property: JsonProperty("title")] string Title,
    [property: JsonPropertyName("rationale")] [property: JsonProperty("rationale")] string Rationale,
    [property: JsonPropertyName("confidence")] [property: JsonProperty("confidence")] decimal Confidence,
    [property: JsonPropertyName("scoreDelta")] [property: JsonProperty("scoreDelta")] decimal ScoreDelta,
    [property: JsonPropertyName("signalIds")] [property: JsonProperty("signalIds")] IReadOnlyList<Guid> SignalIds,
    [property: JsonPropertyName("metadata")] [property: JsonProperty("metadata")] IReadOnlyDictionary<string, string> Metadata,
    [property: JsonPropertyName("createdAt")] [property: JsonProperty("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("status")] [property: JsonProperty("status")] string Status,
    [property: JsonPropertyName("statusUpdatedAt")] [property: JsonProperty("statusUpdatedAt")] DateTimeOffset StatusUpdatedAt,
    [property: JsonPropertyName("statusUpdatedBy")] [property: JsonProperty("statusUpdatedBy")] Guid? StatusUpdatedBy,
    [property: JsonPropertyName("statusReason")] [property: JsonProperty("statusReason")] string? StatusReason,
    [property: JsonPropertyName("expiresAt")] [property: JsonProperty("expiresAt")] DateTimeOffset? ExpiresAt);

/// <summary>
/// Serializes to a JSON object with the single field reason, such as {"reason": "duplicate"}.
/// </summary>
public sealed record OutcomeLearningProposalDecisionPayload(
    [property: JsonPropertyName("reason")] [property: JsonProperty("reason")] string Reason);
