/*
 * Carries the result of parsing outcome-learning command arguments: on success it holds the
 * options, and on failure it holds an error message and a flag saying whether usage text should be
 * printed.
 */
namespace WelsaTo.Cli.Models;

public sealed record OutcomeLearningCommandParseResult(
    bool IsSuccess,
    OutcomeLearningCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    public static OutcomeLearningCommandParseResult Success(OutcomeLearningCliOptions options)
    {
        return new OutcomeLearningCommandParseResult(true, options, null, false);
    }

    /// <summary>
    /// Options is set to null here, so callers must check IsSuccess before reading it.
    /// </summary>
    public static OutcomeLearningCommandParseResult Failure(string message, bool showUsage)
    {
        return new OutcomeLearningCommandParseResult(false, null, message, showUsage);
    }
}
