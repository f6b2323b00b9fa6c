/*
 * Defines the data a transitions command passes through: raw command-line options, then a parse
 * result that holds either options or an error message, then a result with an exit code, any
 * transitions and an updated status.
 */
namespace WelsaTo.Cli.Models;

public sealed record WorkItemTransitionsCliOptions
{
    public WorkItemTransitionsCommand Command { get; init; }

    public string? ProjectKey { get; init; }

    public string? WorkItemId { get; init; }

    public string? TransitionIdOrName { get; init; }

    public string? Comment { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    public Guid? WorkspaceId { get; init; }

    public string? OutputFormat { get; init; }
}

public sealed record WorkItemTransitionsCommandParseResult(
    bool IsSuccess,
    WorkItemTransitionsCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// Success pairs the options with a null error and always sets ShowUsage to false.
    /// </summary>
    public static WorkItemTransitionsCommandParseResult Success(WorkItemTransitionsCliOptions options)
    {
        return new WorkItemTransitionsCommandParseResult(true, options, null, false);
    }

    /// <summary>
    /// Failure leaves Options null, so callers must check IsSuccess before reading it.
    /// </summary>
    public static WorkItemTransitionsCommandParseResult Failure(string message, bool showUsage)
    {
        return new WorkItemTransitionsCommandParseResult(false, null, message, showUsage);
    }
}

public sealed record WorkItemTransitionsCliResult
{
    /// <summary>
    /// Defaults to zero when a result is built without setting it.
    /// </summary>
    public int ExitCode { get; init; } = 0;

    public string? ErrorMessage { get; init; }

    public string? ErrorDetail { get; init; }

    public ResolvedWorkItemTransitionsOptions? ResolvedOptions { get; init; }

    public IReadOnlyList<WorkItemTransitionDto>? Transitions { get; init; }

    public string? UpdatedStatus { get; init; }
}
