using System;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Contains the API context for notification routing operations.
/// </summary>
public sealed record NotificationRoutingApiContext(Guid WorkspaceId, Uri ApiBaseUri, string AccessToken);
