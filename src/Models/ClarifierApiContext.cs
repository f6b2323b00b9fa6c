using System;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Connection details for one clarifier call. TaskId selects the clarifier in the request path;
/// WorkspaceId is carried along but not sent.
/// </summary>
public sealed record ClarifierApiContext
{
    public required Uri ApiBaseUri { get; init; }

    public required Guid WorkspaceId { get; init; }

    public required Guid TaskId { get; init; }

    public string? AccessToken { get; init; }
}
