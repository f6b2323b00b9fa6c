/*
 * Holds the settled inputs for one templates lifecycle command as an immutable record, defaulting
 * to an empty workspace id, empty token and a local HTTPS address.
 */
namespace WelsaTo.Cli.Models;

/// <summary>
/// Validated and defaulted options for the <c>templates lifecycle …</c>
/// family.
/// </summary>
public sealed record ResolvedTemplateLifecycleOptions
{
    public TemplateLifecycleCommand Command { get; init; }
    public string TemplateName { get; init; } = string.Empty;
    public Guid WorkspaceId { get; init; } = Guid.Empty;
    public Uri ApiBaseUri { get; init; } = new("https://localhost:5001");
    public string AccessToken { get; init; } = string.Empty;
    public TemplateLifecycleOutputFormat OutputFormat { get; init; }
    /// <summary>
    /// Nullable, so a missing promotion id stays distinct from Guid.Empty.
    /// </summary>
    public Guid? PromotionId { get; init; }
    public string? Reviewer { get; init; }
    public string? Notes { get; init; }
}
