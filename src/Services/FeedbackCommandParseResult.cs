namespace WelsaTo.Cli.Services;

/// <summary>
/// Result of parsing feedback CLI arguments.
/// </summary>
public sealed record FeedbackCommandParseResult(
    bool IsSuccess,
    Models.FeedbackCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// Creates a successful parse result.
    /// </summary>
    public static FeedbackCommandParseResult Success(Models.FeedbackCliOptions options)
        => new(true, options, null, false);

    /// <summary>
    /// Creates a failure result with an optional error message.
    /// </summary>
    public static FeedbackCommandParseResult Failure(string errorMessage, bool showUsage)
        => new(false, null, errorMessage, showUsage);
}
