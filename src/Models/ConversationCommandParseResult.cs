namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents conversation CLI argument parse outcome.
/// </summary>
/// <param name="IsSuccess">A value indicating whether parsing succeeded.</param>
/// <param name="Options">Parsed conversation command options when successful.</param>
/// <param name="ErrorMessage">A user-facing parse error when unsuccessful.</param>
/// <param name="ShowUsage">A value indicating whether usage text should be shown.</param>
public sealed record ConversationCommandParseResult(
    bool IsSuccess,
    ConversationCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// Creates a successful parse result.
    /// </summary>
    public static ConversationCommandParseResult Success(ConversationCliOptions options) =>
        new(true, options, null, false);

    /// <summary>
    /// Creates a failed parse result.
    /// </summary>
    public static ConversationCommandParseResult Failure(string message, bool showUsage) =>
        new(false, null, message, showUsage);
}
