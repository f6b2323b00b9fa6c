/*
 * Defines the JSON body for a feedback submission, naming every property for both System.Text.Json
 * and Newtonsoft.Json.
 */
using System.Text.Json.Serialization;
using WelsaTo.Core.Enums;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Each positional parameter carries both attribute kinds, so either serializer reads and writes
/// the same camelCase keys; renaming a parameter keeps the wire name, but changing one attribute
/// without the other makes the serializers disagree.
/// </summary>
public sealed record FeedbackSubmissionDto(
    [property: JsonPropertyName("taskId")][property: JsonProperty("taskId")] Guid TaskId,
    [property: JsonPropertyName("executionType")][property: JsonProperty("executionType")] ExecutionType ExecutionType,
    [property: JsonPropertyName("agentName")][property: JsonProperty("agentName")] string AgentName,
    [property: JsonPropertyName("isHelpful")][property: JsonProperty("isHelpful")] bool? IsHelpful,
    [property: JsonPropertyName("comment")][property: JsonProperty("comment")] string? Comment,
    [property: JsonPropertyName("suggestedAgent")][property: JsonProperty("suggestedAgent")] string? SuggestedAgent,
    [property: JsonPropertyName("category")][property: JsonProperty("category")] string? Category,
    [property: JsonPropertyName("promptId")][property: JsonProperty("promptId")] string? PromptId,
    [property: JsonPropertyName("promptVersion")][property: JsonProperty("promptVersion")] string? PromptVersion,
    [property: JsonPropertyName("feature")][property: JsonProperty("feature")] string? Feature);
