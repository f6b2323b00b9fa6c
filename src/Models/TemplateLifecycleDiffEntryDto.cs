/*
 * Describes one diff row between templates as an immutable record whose property names match under
 * both System.Text.Json and Newtonsoft.Json.
 */
using System.Text.Json.Serialization;
using WelsaTo.Core.Templates;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Every parameter has a default, so an empty entry has empty strings and Kind Unchanged.
/// </summary>
public sealed record TemplateLifecycleDiffEntryDto(
    [property: JsonPropertyName("section")][property: JsonProperty("section")] string Section = "",
    [property: JsonPropertyName("identifier")][property: JsonProperty("identifier")] string Identifier = "",
    [property: JsonPropertyName("kind")][property: JsonProperty("kind")] WorkspaceTemplateDiffKind Kind = WorkspaceTemplateDiffKind.Unchanged,
    [property: JsonPropertyName("notes")][property: JsonProperty("notes")] string Notes = "");
