/*
 * Holds a diff's change flag and its entries, with the same keys under both JSON libraries.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record TemplateLifecycleDiffResultDto(
    [property: JsonPropertyName("hasChanges")][property: JsonProperty("hasChanges")] bool HasChanges,
    [property: JsonPropertyName("entries")][property: JsonProperty("entries")] IReadOnlyList<TemplateLifecycleDiffEntryDto> Entries)
{
    /// <summary>
    /// Yields a no-change result whose Entries is an empty array, not null.
    /// </summary>
    public TemplateLifecycleDiffResultDto()
        : this(false, Array.Empty<TemplateLifecycleDiffEntryDto>())
    {
    }
}
