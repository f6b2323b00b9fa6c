/*
 * Bundles the workspace, API base address and access token for incident calls.
 */
namespace WelsaTo.Cli.Models;

public sealed record IntegrationIncidentsApiContext(
    Guid WorkspaceId,
    Uri ApiBaseUri,
    string AccessToken);
