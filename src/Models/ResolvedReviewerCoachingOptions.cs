/*
 * Immutable record of settings for a reviewer coaching command: the workspace, the API endpoint
 * and token, the output file and format, and numeric thresholds. Unset numbers stay zero and the
 * API address defaults to localhost port 5001.
 */
using System;

namespace WelsaTo.Cli.Models;

public sealed record ResolvedReviewerCoachingOptions
{
    public ReviewerCoachingCommand Command { get; init; }

    public Guid WorkspaceId { get; init; }

    public Uri ApiBaseUri { get; init; } = new Uri("https://localhost:5001");

    public string? AccessToken { get; init; }

    public string OutputFile { get; init; } = string.Empty;

    public ReviewerCoachingOutputFormat OutputFormat { get; init; }

    public int LookbackDays { get; init; }

    public int MinimumReviews { get; init; }

    public int CommentWordThreshold { get; init; }

    public int ResponseTimeThresholdSeconds { get; init; }
}
