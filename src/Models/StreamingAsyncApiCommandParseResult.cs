/*
 * Holds the result of parsing the streaming AsyncApi command's arguments. The two factories set
 * either parsed options or an error message.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Models;

public sealed record StreamingAsyncApiCommandParseResult(
    bool IsSuccess,
    StreamingAsyncApiCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    public static StreamingAsyncApiCommandParseResult Success(StreamingAsyncApiCliOptions options)
        => new(true, options, null, false);

    /// <summary>
    /// A failure never carries options. showUsage records whether usage text should accompany the
    /// error.
    /// </summary>
    public static StreamingAsyncApiCommandParseResult Failure(string message, bool showUsage)
        => new(false, null, message, showUsage);
}
