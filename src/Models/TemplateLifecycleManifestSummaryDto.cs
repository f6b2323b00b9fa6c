/*
 * Summarizes a template manifest as a record: its identity strings, a tag map, and lists of
 * agents, integrations, notification events and policies. Its keys match under both
 * System.Text.Json and Newtonsoft.Json, and the parameterless constructor gives every member a
 * non-null empty value.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record TemplateLifecycleManifestSummaryDto(
    [property: JsonPropertyName("name")][property: JsonProperty("name")] string Name,
    [property: JsonPropertyName("version")][property: JsonProperty("version")] string Version,
    [property: JsonPropertyName("category")][property: JsonProperty("category")] string Category,
    [property: JsonPropertyName("tags")][property: JsonProperty("tags")] IReadOnlyDictionary<string, string> Tags,
    [property: JsonPropertyName("agents")][property: JsonProperty("agents")] IReadOnlyList<string> Agents,
    [property: JsonPropertyName("integrations")][property: JsonProperty("integrations")] IReadOnlyList<string> Integrations,
    [property: JsonPropertyName("notificationEvents")][property: JsonProperty("notificationEvents")] IReadOnlyList<string> NotificationEvents,
    [property: JsonPropertyName("policies")][property: JsonProperty("policies")] IReadOnlyList<string> Policies)
{
    /// <summary>
    /// Tags starts as a case-insensitive dictionary, so "Env" and "env" find the same entry; the
    /// four lists start as shared empty arrays, which need no new allocation.
    /// </summary>
    public TemplateLifecycleManifestSummaryDto()
        : this(
            string.Empty,
            string.Empty,
            string.Empty,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>())
    {
    }
}
