/*
 * Holds template adoption counts and the time of the last application. Each property has both a
 * System.Text.Json and a Newtonsoft name, so either serializer uses the same camelCase keys.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Every parameter has a default, so the parameterless form gives zero counts and a null
/// LastAppliedAt.
/// </summary>
public sealed record TemplateDashboardAdoptionSnapshotDto(
    [property: JsonPropertyName("successfulInstallations")]
    [property: JsonProperty("successfulInstallations")]
    int SuccessfulInstallations = 0,
    [property: JsonPropertyName("failedInstallations")]
    [property: JsonProperty("failedInstallations")]
    int FailedInstallations = 0,
    [property: JsonPropertyName("tasksCreated")]
    [property: JsonProperty("tasksCreated")]
    int TasksCreated = 0,
    [property: JsonPropertyName("tasksCompleted")]
    [property: JsonProperty("tasksCompleted")]
    int TasksCompleted = 0,
    [property: JsonPropertyName("lastAppliedAt")]
    [property: JsonProperty("lastAppliedAt")]
    DateTimeOffset? LastAppliedAt = default);
