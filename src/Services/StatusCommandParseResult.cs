/*
 * Result record for status command parsing: success carries options and no message, while failure
 * has no options, an optional message and a usage flag.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed record StatusCommandParseResult(
    bool IsSuccess,
    StatusQueryCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    public static StatusCommandParseResult Success(StatusQueryCliOptions options) =>
        new(true, options, null, false);

    public static StatusCommandParseResult Failure(string? message, bool showUsage) =>
        new(false, null, message, showUsage);
}
