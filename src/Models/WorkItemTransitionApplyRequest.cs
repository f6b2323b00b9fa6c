namespace WelsaTo.Cli.Models;

/// <summary>
/// Request payload for applying a local work item transition via the API client.
/// </summary>
public sealed record WorkItemTransitionApplyRequest
{
    /// <summary>
    /// Gets the target transition name (for example, <c>block</c>, <c>resume</c>, <c>complete</c>).
    /// </summary>
    public required string Transition { get; init; }

    /// <summary>
    /// Gets an optional comment appended to the backlog history.
    /// </summary>
    public string? Comment { get; init; }
}
