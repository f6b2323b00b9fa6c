/*
 * Outcome of parsing a notification routing command, where success carries options and no error,
 * and failure carries a message and whether to show usage text.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed record NotificationRoutingCommandParseResult(bool IsSuccess, NotificationRoutingCliOptions? Options, string? ErrorMessage, bool ShowUsage)
{
    public static NotificationRoutingCommandParseResult Success(NotificationRoutingCliOptions options) => new(true, options, null, false);
    public static NotificationRoutingCommandParseResult Failure(string errorMessage, bool showUsage) => new(false, null, errorMessage, showUsage);
}
