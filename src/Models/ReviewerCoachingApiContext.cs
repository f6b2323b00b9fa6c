namespace WelsaTo.Cli.Models;

/// <summary>
/// The API binding used by reviewer coaching: API base URL, access token, and
/// selected workspace.
/// </summary>
public sealed record ReviewerCoachingApiContext(Guid WorkspaceId, Uri ApiBaseUri, string AccessToken);
