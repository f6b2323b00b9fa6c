/*
 * Holds the result of parsing the heartbeat command's arguments. Success or Failure set either the
 * parsed options or an error message.
 */
namespace WelsaTo.Cli.Models;

public sealed record TaskHeartbeatCommandParseResult(
    bool IsSuccess,
    TaskHeartbeatCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    public static TaskHeartbeatCommandParseResult Success(TaskHeartbeatCliOptions options)
        => new(true, options, null, false);

    /// <summary>
    /// isUsageError is stored as ShowUsage. Success always sets it to false and leaves ErrorMessage
    /// null.
    /// </summary>
    public static TaskHeartbeatCommandParseResult Failure(string message, bool isUsageError)
        => new(false, null, message, isUsageError);
}
