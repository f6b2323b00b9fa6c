/*
 * Describes a team's template dashboard data as records that System.Text.Json and Newtonsoft.Json
 * both map to the same camelCase property names. A team entry carries its counts, an adoption
 * summary and a list of per-template entries, each with its own adoption snapshot. Defaults keep
 * strings, nested objects and lists non-null when a payload omits them.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record TemplateDashboardTeamDto
{
    /// <summary>
    /// Nullable, so a payload without a team id leaves this null rather than an empty Guid.
    /// </summary>
    [JsonPropertyName("teamId")]
    [JsonProperty("teamId")]
    public Guid? TeamId { get; init; }

    [JsonPropertyName("name")]
    [JsonProperty("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    [JsonProperty("description")]
    public string? Description { get; init; }

    [JsonPropertyName("memberCount")]
    [JsonProperty("memberCount")]
    public int MemberCount { get; init; }

    [JsonPropertyName("projectCount")]
    [JsonProperty("projectCount")]
    public int ProjectCount { get; init; }

    [JsonPropertyName("repositoryCount")]
    [JsonProperty("repositoryCount")]
    public int RepositoryCount { get; init; }

    [JsonPropertyName("totalTemplates")]
    [JsonProperty("totalTemplates")]
    public int TotalTemplates { get; init; }

    [JsonPropertyName("activeTemplates")]
    [JsonProperty("activeTemplates")]
    public int ActiveTemplates { get; init; }

    /// <summary>
    /// Defaults to a summary built from four zeros when the payload omits it.
    /// </summary>
    [JsonPropertyName("adoption")]
    [JsonProperty("adoption")]
    public TemplateDashboardAdoptionSummaryDto Adoption { get; init; } = new(0, 0, 0, 0);

    /// <summary>
    /// Defaults to an empty list, so callers can enumerate without a null check.
    /// </summary>
    [JsonPropertyName("templates")]
    [JsonProperty("templates")]
    public List<TemplateDashboardTeamTemplateDto> Templates { get; init; } = [];
}

public sealed record TemplateDashboardTeamTemplateDto
{
    [JsonPropertyName("templateName")]
    [JsonProperty("templateName")]
    public string TemplateName { get; init; } = string.Empty;

    [JsonPropertyName("category")]
    [JsonProperty("category")]
    public string? Category { get; init; }

    /// <summary>
    /// Defaults to a snapshot from its parameterless constructor when the payload omits it.
    /// </summary>
    [JsonPropertyName("adoption")]
    [JsonProperty("adoption")]
    public TemplateDashboardAdoptionSnapshotDto Adoption { get; init; } = new();
}
