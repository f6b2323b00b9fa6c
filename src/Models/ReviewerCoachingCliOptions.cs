namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents parsed CLI options for reviewer coaching operations.
/// </summary>
public sealed record ReviewerCoachingCliOptions
{
    /// <summary>
    /// Gets the reviewer-coaching command selected by the operator.
    /// </summary>
    public ReviewerCoachingCommand Command { get; init; }
        = ReviewerCoachingCommand.None;

    /// <summary>
    /// Gets the optional workspace identifier override.
    /// </summary>
    public Guid? WorkspaceId { get; init; }
        = null;

    /// <summary>
    /// Gets the optional API base URL override.
    /// </summary>
    public string? ApiBaseUrl { get; init; }
        = null;

    /// <summary>
    /// Gets the optional bearer access token override.
    /// </summary>
    public string? AccessToken { get; init; }
        = null;

    /// <summary>
    /// Gets the optional output file path override.
    /// </summary>
    public string? OutputFile { get; init; }
        = null;

    /// <summary>
    /// Gets the selected output format.
    /// </summary>
    public ReviewerCoachingOutputFormat OutputFormat { get; init; }
        = ReviewerCoachingOutputFormat.Text;

    /// <summary>
    /// Gets an optional lookback-day override.
    /// </summary>
    public int? LookbackDays { get; init; }
        = null;

    /// <summary>
    /// Gets an optional minimum-reviews override.
    /// </summary>
    public int? MinimumReviews { get; init; }
        = null;

    /// <summary>
    /// Gets an optional comment-word-threshold override.
    /// </summary>
    public int? CommentWordThreshold { get; init; }
        = null;

    /// <summary>
    /// Gets an optional response-time-threshold override.
    /// </summary>
    public int? ResponseTimeThresholdSeconds { get; init; }
        = null;
}
