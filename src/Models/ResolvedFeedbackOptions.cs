/*
 * Immutable record of one feedback submission: workspace, task, agent, execution type, endpoint
 * and timestamp are required, while the verdict and descriptive details are optional.
 */
using WelsaTo.Core.Enums;

namespace WelsaTo.Cli.Models;

public sealed record ResolvedFeedbackOptions
{
    public required Guid WorkspaceId { get; init; }

    public required Guid TaskId { get; init; }

    public required string AgentName { get; init; }

    public required ExecutionType ExecutionType { get; init; }

    /// <summary>
    /// Nullable, so a submission can leave the verdict unset instead of forcing true or false.
    /// </summary>
    public bool? IsHelpful { get; init; }

    public string? Comment { get; init; }

    public string? SuggestedAgent { get; init; }

    public string? Category { get; init; }

    public string? PromptId { get; init; }

    public string? PromptVersion { get; init; }

    public string? Feature { get; init; }

    public required Uri ApiBaseUri { get; init; }

    /// <summary>
    /// Nullable here, unlike the other resolved option types, where the token is required or
    /// defaults to empty.
    /// </summary>
    public string? AccessToken { get; init; }

    public required DateTimeOffset SubmittedAt { get; init; }
}
