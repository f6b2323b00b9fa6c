/*
 * Parse outcome whose two factories keep IsSuccess consistent with which of Options or
 * ErrorMessage is filled.
 */
namespace WelsaTo.Cli.Models;

public sealed record AgentMemoryTelemetryCommandParseResult(
    bool IsSuccess,
    AgentMemoryTelemetryCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    public static AgentMemoryTelemetryCommandParseResult Success(AgentMemoryTelemetryCliOptions options)
    {
        // Rejects null, so Success never yields a result without options.
        ArgumentNullException.ThrowIfNull(options);
        return new AgentMemoryTelemetryCommandParseResult(true, options, null, false);
    }

    public static AgentMemoryTelemetryCommandParseResult Failure(string? message, bool showUsage)
    {
        // Options stay null here, and the message itself may be null.
        return new AgentMemoryTelemetryCommandParseResult(false, null, message, showUsage);
    }
}
