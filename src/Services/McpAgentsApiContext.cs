namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents the invariant context passed to MCP agent registry API calls.
/// </summary>
/// <param name="WorkspaceId">The workspace identifier used for RBAC.</param>
/// <param name="ApiBaseUri">The base URI of the WelsaTo API.</param>
/// <param name="AccessToken">The bearer token used for authentication (if any).</param>
public sealed record McpAgentsApiContext
(
    Guid WorkspaceId,
    Uri ApiBaseUri,
    string? AccessToken
);
