using WelsaTo.Core.Enums;

namespace WelsaTo.Core.Models;

/// <summary>
/// Feedback on an agent's work for one task.
/// </summary>
public sealed record Feedback(
    Guid Id,
    Guid TaskId,
    ExecutionType ExecutionType,
    string AgentName,
    bool? IsHelpful,
    string? Comment,
    DateTimeOffset SubmittedAt,
    AgentFeedbackSource Source,
    string? SuggestedAgent,
    string? Category,
    string? PromptId,
    string? PromptVersion,
    string? Feature);
