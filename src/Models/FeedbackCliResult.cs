/*
 * Holds a feedback command's outcome: a required exit code, plus optional feedback, resolved
 * options and error text.
 */
using WelsaTo.Core.Models;

namespace WelsaTo.Cli.Models;

public sealed record FeedbackCliResult
{
    public required int ExitCode { get; init; }
    public Feedback? Feedback { get; init; }
    public ResolvedFeedbackOptions? ResolvedOptions { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorDetail { get; init; }
}
