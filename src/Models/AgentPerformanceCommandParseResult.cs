/*
 * Carries the outcome of argument parsing; a result built through the two factories pairs success
 * with options and no message, and failure with a message and no options.
 */
using System;

namespace WelsaTo.Cli.Models;

public sealed record AgentPerformanceCommandParseResult(
    bool IsSuccess,
    AgentPerformanceCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    public static AgentPerformanceCommandParseResult Success(AgentPerformanceCliOptions options)
    {
        // Rejects null here so a successful result never lacks options.
        ArgumentNullException.ThrowIfNull(options);
        return new AgentPerformanceCommandParseResult(true, options, null, false);
    }

    public static AgentPerformanceCommandParseResult Failure(string message, bool showUsage)
    {
        return new AgentPerformanceCommandParseResult(false, null, message, showUsage);
    }
}
