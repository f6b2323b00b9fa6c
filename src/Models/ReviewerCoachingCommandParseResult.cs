namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents the parse outcome for reviewer-coaching CLI arguments.
/// </summary>
/// <param name="IsSuccess">
/// Indicates whether the arguments parsed successfully.
/// </param>
/// <param name="Options">
/// The parsed options when parsing succeeds; otherwise, <see langword="null" />.
/// </param>
/// <param name="ErrorMessage">
/// An operator-safe parse error message when parsing fails.
/// </param>
/// <param name="ShowUsage">
/// Indicates whether usage text should be displayed.
/// </param>
public sealed record ReviewerCoachingCommandParseResult(
    bool IsSuccess,
    ReviewerCoachingCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// Creates a successful parse result.
    /// </summary>
    /// <param name="options">The parsed CLI options.</param>
    /// <returns>A successful parse result.</returns>
    public static ReviewerCoachingCommandParseResult Success(
        ReviewerCoachingCliOptions options)
    {
        // Success always carries non-null options, a null error and ShowUsage false, so callers
        // can branch on IsSuccess alone and read Options without a further null check.
        return new ReviewerCoachingCommandParseResult(
            true,
            options,
            null,
            false
        );
    }

    /// <summary>
    /// Creates a failed parse result.
    /// </summary>
    /// <param name="message">A safe parse error message.</param>
    /// <param name="showUsage">
    /// Indicates whether usage text should also be displayed.
    /// </param>
    /// <returns>A failed parse result.</returns>
    public static ReviewerCoachingCommandParseResult Failure(
        string message,
        bool showUsage)
    {
        // Failure always leaves Options null; ShowUsage is the caller's choice, letting errors
        // such as an unknown command print usage while a bad value shows only the message.
        return new ReviewerCoachingCommandParseResult(
            false,
            null,
            message,
            showUsage
        );
    }
}
