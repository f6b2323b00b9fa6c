/*
 * Settings for a marketplace review command; Command is fixed at initialization, while every other
 * property can still be changed afterwards.
 */
namespace WelsaTo.Cli.Models;

public sealed class ResolvedMarketplaceReviewOptions
{
    public MarketplaceReviewCommand Command { get; init; }
    public string AccessToken { get; set; } = string.Empty;
    public Guid WorkspaceId { get; set; }
    public Uri? ApiBaseUri { get; set; }
    public MarketplaceReviewOutputFormat OutputFormat { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// Nullable, so an unset review id stays distinct from Guid.Empty.
    /// </summary>
    public Guid? ReviewId { get; set; }
    public string? Notes { get; set; }
}
