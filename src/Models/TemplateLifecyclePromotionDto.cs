using System.Text.Json.Serialization;
using WelsaTo.Core.Templates;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Summary of a lifecycle promotion request (pending, approved, or rejected).
/// </summary>
public sealed record TemplateLifecyclePromotionDto(
    [property: JsonPropertyName("promotionId")]
    [property: Newtonsoft.Json.JsonProperty("promotionId")]
    Guid PromotionId,
    [property: JsonPropertyName("templateName")]
    [property: Newtonsoft.Json.JsonProperty("templateName")]
    string TemplateName,
    [property: JsonPropertyName("versionId")]
    [property: Newtonsoft.Json.JsonProperty("versionId")]
    string VersionId,
    [property: JsonPropertyName("targetStage")]
    [property: Newtonsoft.Json.JsonProperty("targetStage")]
    WorkspaceTemplateLifecycleStage TargetStage,
    [property: JsonPropertyName("state")]
    [property: Newtonsoft.Json.JsonProperty("state")]
    WorkspaceTemplatePromotionState State,
    [property: JsonPropertyName("requestedBy")]
    [property: Newtonsoft.Json.JsonProperty("requestedBy")]
    string RequestedBy,
    [property: JsonPropertyName("justification")]
    [property: Newtonsoft.Json.JsonProperty("justification")]
    string Justification,
    [property: JsonPropertyName("requestedAt")]
    [property: Newtonsoft.Json.JsonProperty("requestedAt")]
    DateTimeOffset RequestedAt,
    [property: JsonPropertyName("decidedBy")]
    [property: Newtonsoft.Json.JsonProperty("decidedBy")]
    string DecidedBy,
    [property: JsonPropertyName("decisionAt")]
    [property: Newtonsoft.Json.JsonProperty("decisionAt")]
    DateTimeOffset? DecisionAt,
    [property: JsonPropertyName("decisionNotes")]
    [property: Newtonsoft.Json.JsonProperty("decisionNotes")]
    string DecisionNotes,
    [property: JsonPropertyName("diff")]
    [property: Newtonsoft.Json.JsonProperty("diff")]
    TemplateLifecycleDiffResultDto? Diff,
    [property: JsonPropertyName("manifest")]
    [property: Newtonsoft.Json.JsonProperty("manifest")]
    TemplateLifecycleManifestSummaryDto Manifest)
{
    /// <summary>
    /// Creates an empty promotion summary for deserialization.
    /// </summary>
    public TemplateLifecyclePromotionDto()
        : this(
            Guid.Empty,
            string.Empty,
            string.Empty,
            WorkspaceTemplateLifecycleStage.Draft,
            WorkspaceTemplatePromotionState.Pending,
            string.Empty,
            string.Empty,
            DateTimeOffset.MinValue,
            string.Empty,
            null,
            string.Empty,
            new TemplateLifecycleDiffResultDto(),
            new TemplateLifecycleManifestSummaryDto())
    {
    }
}

/// <summary>
/// Aggregated timeline response combining version history and promotions.
/// </summary>
public sealed record TemplateLifecycleTimelineDto(
    [property: JsonPropertyName("versions")]
    [property: Newtonsoft.Json.JsonProperty("versions")]
    IReadOnlyList<TemplateLifecycleVersionSnapshotDto> Versions,
    [property: JsonPropertyName("promotions")]
    [property: Newtonsoft.Json.JsonProperty("promotions")]
    IReadOnlyList<TemplateLifecyclePromotionDto> Promotions)
{
    /// <summary>
    /// Creates an empty timeline for deserialization.
    /// </summary>
    public TemplateLifecycleTimelineDto()
        : this(
            Array.Empty<TemplateLifecycleVersionSnapshotDto>(),
            Array.Empty<TemplateLifecyclePromotionDto>())
    {
    }
}

/// <summary>
/// Snapshot of a lifecycle version including metadata and manifest summary.
/// </summary>
public sealed record TemplateLifecycleVersionSnapshotDto(
    [property: JsonPropertyName("versionId")]
    [property: Newtonsoft.Json.JsonProperty("versionId")]
    string VersionId,
    [property: JsonPropertyName("stage")]
    [property: Newtonsoft.Json.JsonProperty("stage")]
    WorkspaceTemplateLifecycleStage Stage,
    [property: JsonPropertyName("activatedAt")]
    [property: Newtonsoft.Json.JsonProperty("activatedAt")]
    DateTimeOffset ActivatedAt,
    [property: JsonPropertyName("activatedBy")]
    [property: Newtonsoft.Json.JsonProperty("activatedBy")]
    string ActivatedBy,
    [property: JsonPropertyName("notes")]
    [property: Newtonsoft.Json.JsonProperty("notes")]
    string Notes,
    [property: JsonPropertyName("manifest")]
    [property: Newtonsoft.Json.JsonProperty("manifest")]
    TemplateLifecycleManifestSummaryDto Manifest)
{
    /// <summary>
    /// Creates an empty version snapshot for deserialization.
    /// </summary>
    public TemplateLifecycleVersionSnapshotDto()
        : this(
            string.Empty,
            WorkspaceTemplateLifecycleStage.Draft,
            DateTimeOffset.MinValue,
            string.Empty,
            string.Empty,
            new TemplateLifecycleManifestSummaryDto())
    {
    }
}
