/*
 * Reports the outcome of one CLI run as an immutable record: exit code, resolved options,
 * snapshots, an optional export and error text. Each property carries the same key for
 * System.Text.Json and Newtonsoft.Json, so both serializers write identical camelCase names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record AgentPerformanceCliResult
{
    [JsonPropertyName("exitCode")]
    [JsonProperty("exitCode")]
    public int ExitCode { get; init; }

    [JsonPropertyName("resolvedOptions")]
    [JsonProperty("resolvedOptions")]
    public ResolvedAgentPerformanceOptions ResolvedOptions { get; init; }

    /// <summary>
    /// Declared non-nullable but not required, so an instance built without it still holds null.
    /// </summary>
    [JsonPropertyName("snapshots")]
    [JsonProperty("snapshots")]
    public IReadOnlyList<AgentPerformanceSnapshotCliDto> Snapshots { get; init; }

    [JsonPropertyName("export")]
    [JsonProperty("export")]
    public AgentPerformanceExportResult? Export { get; init; }

    [JsonPropertyName("errorMessage")]
    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; init; }

    [JsonPropertyName("errorDetail")]
    [JsonProperty("errorDetail")]
    public string? ErrorDetail { get; init; }
}
