/*
 * Bundles the workspace, API base address and access token used together for review API calls.
 */
namespace WelsaTo.Cli.Models;

public sealed record MarketplaceReviewApiContext(
    Guid WorkspaceId,
    Uri ApiBaseUri,
    string AccessToken);
