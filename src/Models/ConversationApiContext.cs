using System;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Captures conversation API context for conversation CLI operations.
/// </summary>
public sealed record ConversationApiContext
{
    /// <summary>
    /// Required, so an instance cannot be built without a base URI and a workspace; the optional
    /// members below may stay null.
    /// </summary>
    public required Uri ApiBaseUri { get; init; }

    public required Guid WorkspaceId { get; init; }

    public string? Conversation { get; init; }

    public string? AccessToken { get; init; }
}
