/*
 * Holds the command-line values for a marketplace review command. Every field except Command is
 * nullable and settable after construction, so flags that were not given stay null.
 */
namespace WelsaTo.Cli.Models;

public sealed class MarketplaceReviewCliOptions
{
    public MarketplaceReviewCommand Command { get; init; }

    public Guid? WorkspaceId { get; set; }

    public string? ApiBaseUrl { get; set; }

    public string? AccessToken { get; set; }

    public string? OutputFormat { get; set; }

    public string? Status { get; set; }

    public Guid? ReviewId { get; set; }

    public string? Notes { get; set; }
}
