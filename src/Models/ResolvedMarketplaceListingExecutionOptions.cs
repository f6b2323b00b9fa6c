/*
 * Mutable class carrying the settings for a marketplace listing execution command; every property
 * has a setter, so values can be filled in after construction.
 */
using WelsaTo.Core.Marketplace;

namespace WelsaTo.Cli.Models;

public sealed class ResolvedMarketplaceListingExecutionOptions
{
    public MarketplaceListingExecutionCommand Command { get; set; }
    public string ListingId { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public Guid WorkspaceId { get; set; }
    public Guid TenantId { get; set; }
    public Uri? ApiBaseUri { get; set; }
    /// <summary>
    /// Starts as a fresh MarketplaceAgentExecution, so it is never null until replaced.
    /// </summary>
    public MarketplaceAgentExecution Execution { get; set; } = new();
}
