/*
 * Holds the settled inputs for one work-items transitions command; each required member must be
 * set in the object initializer, or the code fails to compile.
 */
namespace WelsaTo.Cli.Models;

/// <summary>
/// Validated and defaulted options for the <c>work-items transitions …</c>
/// family.
/// </summary>
public sealed record ResolvedWorkItemTransitionsOptions
{
    public WorkItemTransitionsCommand Command { get; init; }
    public required Guid WorkspaceId { get; init; }
    public required Uri ApiBaseUri { get; init; }
    public required string AccessToken { get; init; }
    public required string ProjectKey { get; init; }
    public required string WorkItemId { get; init; }
    public string? TransitionIdOrName { get; init; }
    public string? Comment { get; init; }
    /// <summary>
    /// A plain string rather than an enum, so the type itself accepts any value.
    /// </summary>
    public required string OutputFormat { get; init; }
}
