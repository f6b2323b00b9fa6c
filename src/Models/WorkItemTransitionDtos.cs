/*
 * Data shapes for a work item's available transitions and the status returned after applying one.
 */
namespace WelsaTo.Cli.Models;

public sealed record WorkItemTransitionDto
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string? TargetStatus { get; init; }
}

public sealed record WorkItemTransitionApplyResponseDto
{
    public string? Status { get; init; }
}
