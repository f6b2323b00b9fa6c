namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents the result of resolving and executing a reviewer-coaching CLI command.
/// </summary>
public sealed record ReviewerCoachingCliResult
{
    /// <summary>
    /// Gets the operating-system-level exit code for the CLI process.
    /// </summary>
    public int ExitCode { get; init; }
        = 0;

    /// <summary>
    /// Gets the resolved reviewer-coaching options used for execution.
    /// </summary>
    public ResolvedReviewerCoachingOptions? ResolvedOptions { get; init; }
        = null;

    /// <summary>
    /// Gets the exported reviewer-coaching content when export succeeds.
    /// </summary>
    public ReviewerCoachingExportResult? Export { get; init; }
        = null;

    /// <summary>
    /// Gets the optional output file path written by the export command.
    /// </summary>
    public string? WrittenFilePath { get; init; }
        = null;

    /// <summary>
    /// Gets an operator-safe error message when execution fails.
    /// </summary>
    public string? ErrorMessage { get; init; }
        = null;

    /// <summary>
    /// Gets an optional detailed error description for diagnostics.
    /// </summary>
    public string? ErrorDetail { get; init; }
        = null;
}
