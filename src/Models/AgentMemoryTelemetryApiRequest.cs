/*
 * Immutable bundle of workspace id, API base URI and access token.
 */
namespace WelsaTo.Cli.Models;

public sealed record AgentMemoryTelemetryApiRequest(
    Guid WorkspaceId,
    Uri ApiBaseUri,
    string AccessToken);
