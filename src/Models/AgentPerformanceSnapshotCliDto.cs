/*
 * Carries a snapshot of performance figures keyed by workspace, agent and task type, as exchanged
 * in JSON by the CLI. Each property carries both a System.Text.Json and a Newtonsoft.Json name
 * attribute with the same camelCase key, so either serializer reads and writes the same shape. Raw
 * counts and totals are non-nullable doubles that fall back to 0 when a field is absent. The rates
 * and averages are nullable, so a null or missing value stays distinct from a real zero.
 */
namespace WelsaTo.Cli.Models;

using System.Text.Json.Serialization;
using Newtonsoft.Json;

public sealed record AgentPerformanceSnapshotCliDto
{
    /// <summary>
    /// A missing workspaceId field leaves this as Guid.Empty rather than failing deserialization.
    /// </summary>
    [JsonPropertyName("workspaceId")]
    [JsonProperty("workspaceId")]
    public Guid WorkspaceId { get; init; }

    /// <summary>
    /// Starts as an empty string, so a missing agent or taskType field yields "" instead of null.
    /// </summary>
    [JsonPropertyName("agent")]
    [JsonProperty("agent")]
    public string Agent { get; init; } = string.Empty;

    [JsonPropertyName("taskType")]
    [JsonProperty("taskType")]
    public string TaskType { get; init; } = string.Empty;

    /// <summary>
    /// Counts are typed as double rather than an integer type, so fractional JSON values are
    /// accepted without a conversion error.
    /// </summary>
    [JsonPropertyName("successCount")]
    [JsonProperty("successCount")]
    public double SuccessCount { get; init; }

    [JsonPropertyName("failureCount")]
    [JsonProperty("failureCount")]
    public double FailureCount { get; init; }

    [JsonPropertyName("timedOutCount")]
    [JsonProperty("timedOutCount")]
    public double TimedOutCount { get; init; }

    [JsonPropertyName("retryAttemptCount")]
    [JsonProperty("retryAttemptCount")]
    public double RetryAttemptCount { get; init; }

    [JsonPropertyName("retryScheduledCount")]
    [JsonProperty("retryScheduledCount")]
    public double RetryScheduledCount { get; init; }

    [JsonPropertyName("escalationCount")]
    [JsonProperty("escalationCount")]
    public double EscalationCount { get; init; }

    [JsonPropertyName("manualOverrideCount")]
    [JsonProperty("manualOverrideCount")]
    public double ManualOverrideCount { get; init; }

    [JsonPropertyName("totalExecutions")]
    [JsonProperty("totalExecutions")]
    public double TotalExecutions { get; init; }

    [JsonPropertyName("totalDurationSeconds")]
    [JsonProperty("totalDurationSeconds")]
    public double TotalDurationSeconds { get; init; }

    [JsonPropertyName("totalInputTokens")]
    [JsonProperty("totalInputTokens")]
    public double TotalInputTokens { get; init; }

    [JsonPropertyName("totalOutputTokens")]
    [JsonProperty("totalOutputTokens")]
    public double TotalOutputTokens { get; init; }

    [JsonPropertyName("totalCostUsd")]
    [JsonProperty("totalCostUsd")]
    public double TotalCostUsd { get; init; }

    /// <summary>
    /// Kept as a raw sum together with its sample count, rather than only as an average, and sent
    /// as its own field.
    /// </summary>
    [JsonPropertyName("reviewerSentimentSum")]
    [JsonProperty("reviewerSentimentSum")]
    public double ReviewerSentimentSum { get; init; }

    [JsonPropertyName("reviewerSentimentSampleCount")]
    [JsonProperty("reviewerSentimentSampleCount")]
    public double ReviewerSentimentSampleCount { get; init; }

    /// <summary>
    /// Nullable, unlike the totals above: a JSON null here is kept as null instead of being turned
    /// into 0.
    /// </summary>
    [JsonPropertyName("successRate")]
    [JsonProperty("successRate")]
    public double? SuccessRate { get; init; }

    [JsonPropertyName("failureRate")]
    [JsonProperty("failureRate")]
    public double? FailureRate { get; init; }

    [JsonPropertyName("escalationRate")]
    [JsonProperty("escalationRate")]
    public double? EscalationRate { get; init; }

    [JsonPropertyName("retryRate")]
    [JsonProperty("retryRate")]
    public double? RetryRate { get; init; }

    [JsonPropertyName("overrideRate")]
    [JsonProperty("overrideRate")]
    public double? OverrideRate { get; init; }

    [JsonPropertyName("averageDurationSeconds")]
    [JsonProperty("averageDurationSeconds")]
    public double? AverageDurationSeconds { get; init; }

    [JsonPropertyName("averageInputTokens")]
    [JsonProperty("averageInputTokens")]
    public double? AverageInputTokens { get; init; }

    [JsonPropertyName("averageOutputTokens")]
    [JsonProperty("averageOutputTokens")]
    public double? AverageOutputTokens { get; init; }

    [JsonPropertyName("averageCostUsd")]
    [JsonProperty("averageCostUsd")]
    public double? AverageCostUsd { get; init; }

    [JsonPropertyName("averageReviewerSentiment")]
    [JsonProperty("averageReviewerSentiment")]
    public double? AverageReviewerSentiment { get; init; }

    /// <summary>
    /// DateTimeOffset keeps the UTC offset sent in the JSON. A missing field gives
    /// DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("lastUpdated")]
    [JsonProperty("lastUpdated")]
    public DateTimeOffset LastUpdated { get; init; }
}
