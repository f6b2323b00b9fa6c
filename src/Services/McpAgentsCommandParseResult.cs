using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents the outcome of parsing the <c>mcp agents</c> command-line arguments.
/// </summary>
/// <param name="IsSuccess">A value indicating whether parsing succeeded.</param>
/// <param name="Options">The parsed options when <paramref name="IsSuccess"/> is <see langword="true"/>.</param>
/// <param name="ErrorMessage">The error message when <paramref name="IsSuccess"/> is <see langword="false"/>.</param>
/// <param name="ShowUsage">A value indicating whether the caller should display usage guidance.</param>
public sealed record McpAgentsCommandParseResult(
    bool IsSuccess,
    McpAgentsCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// Creates a successful parse result.
    /// </summary>
    public static McpAgentsCommandParseResult Success(McpAgentsCliOptions options)
        => new(true, options, null, false);

    /// <summary>
    /// Creates a failed parse result.
    /// </summary>
    public static McpAgentsCommandParseResult Failure(string? message, bool showUsage)
        => new(false, null, message, showUsage);
}
