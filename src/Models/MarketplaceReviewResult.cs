/*
 * Carries the outcomes of parsing and running a marketplace review command. Parse results come
 * only from the Success and Failure factories, so a success always has non-null Options. Command
 * results expose an exit code, optional messages, the resolved options, and either a list of
 * reviews or a single review.
 */
namespace WelsaTo.Cli.Models;

public sealed class MarketplaceReviewCommandParseResult
{
    /// <summary>
    /// Private so callers cannot build an inconsistent state, such as IsSuccess true with no
    /// Options.
    /// </summary>
    private MarketplaceReviewCommandParseResult()
    {
    }

    public bool IsSuccess { get; private set; }

    public bool ShowUsage { get; private set; }

    public string? ErrorMessage { get; private set; }

    public MarketplaceReviewCliOptions? Options { get; private set; }

    public static MarketplaceReviewCommandParseResult Success(MarketplaceReviewCliOptions options)
    {
        // A null options value throws here, which keeps a successful result from ever carrying
        // null Options.
        ArgumentNullException.ThrowIfNull(options);

        return new MarketplaceReviewCommandParseResult
        {
            IsSuccess = true,
            Options = options
        };
    }

    /// <summary>
    /// On failure Options stays null; isUsageError tells the caller whether to print help alongside
    /// the message.
    /// </summary>
    public static MarketplaceReviewCommandParseResult Failure(string message, bool isUsageError)
    {
        return new MarketplaceReviewCommandParseResult
        {
            IsSuccess = false,
            ErrorMessage = message,
            ShowUsage = isUsageError
        };
    }
}

public sealed class MarketplaceReviewCommandResult
{
    public int ExitCode { get; init; }

    public string? Message { get; set; }

    public string? ErrorMessage { get; set; }

    public string? ErrorDetail { get; set; }

    public ResolvedMarketplaceReviewOptions? ResolvedOptions { get; set; }

    public IReadOnlyList<MarketplaceListingReviewCliDto>? Reviews { get; set; }

    public MarketplaceListingReviewCliDto? Review { get; set; }
}
