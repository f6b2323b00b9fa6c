using WelsaTo.Agents.Models;
using System.Diagnostics.CodeAnalysis;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents the binder-provided inputs for one template lifecycle CLI invocation.
/// </summary>
public sealed record TemplateLifecycleCliOptions
{
    /// <summary>
    /// The command decides which of the optional fields below apply; the record itself enforces no
    /// combination.
    /// </summary>
    public TemplateLifecycleCommand Command { get; init; }

    public string TemplateName { get; init; } = string.Empty;

    public Guid? WorkspaceId { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    /// <summary>
    /// Null means no format was given on the command line.
    /// </summary>
    public TemplateLifecycleOutputFormat? OutputFormat { get; init; }

    public Guid? PromotionId { get; init; }

    public string? Reviewer { get; init; }

    public string? Notes { get; init; }
}

/// <summary>
/// Represents a deterministic parse outcome for one template lifecycle CLI invocation.
/// </summary>
/// <param name="IsSuccess">Indicates whether the parse succeeded.</param>
/// <param name="Options">The parsed options when successful.</param>
/// <param name="ErrorMessage">An actionable parse error when parsing failed.</param>
/// <param name="ShowUsage">Indicates whether the CLI should render usage guidance after the error.</param>
public sealed record TemplateLifecycleCommandParseResult(
    bool IsSuccess,
    TemplateLifecycleCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// A success always carries options and never an error or a usage request.
    /// </summary>
    public static TemplateLifecycleCommandParseResult Success(TemplateLifecycleCliOptions options)
    {
        return new TemplateLifecycleCommandParseResult(
            IsSuccess: true,
            Options: options,
            ErrorMessage: null,
            ShowUsage: false);
    }

    /// <summary>
    /// A failure never carries options; displayUsage tells the caller whether usage guidance follows
    /// the message.
    /// </summary>
    public static TemplateLifecycleCommandParseResult Failure(string message, bool displayUsage)
    {
        return new TemplateLifecycleCommandParseResult(
            IsSuccess: false,
            Options: null,
            ErrorMessage: message,
            ShowUsage: displayUsage);
    }
}

/// <summary>
/// Represents the deterministic exit result for one template lifecycle CLI invocation.
/// </summary>
public sealed class TemplateLifecycleCliResult
{
    public int ExitCode { get; init; }

    public ResolvedTemplateLifecycleOptions? ResolvedOptions { get; init; }

    public TemplateLifecycleTimelineDto? Timeline { get; init; }

    public TemplateLifecyclePromotionDto? Promotion { get; init; }

    public string? Message { get; init; }

    public string? ErrorMessage { get; init; }

    public string? ErrorDetail { get; init; }
}
