/*
 * Immutable record describing one status query: who asks and in which roles, from which surface,
 * against which workspace and API, and with what text, parameters and output format.
 */
using System;
using System.Collections.Generic;

namespace WelsaTo.Cli.Models;

public sealed record ResolvedStatusQueryOptions
{
    /// <summary>
    /// Because of the required modifier, an object initializer must set every property marked
    /// required; only ExplicitIntentId and AccessToken may be left out and then stay null.
    /// </summary>
    public required Guid WorkspaceId { get; init; }

    public required string ActorId { get; init; }

    public required IReadOnlyList<string> ActorRoles { get; init; }

    public required string Surface { get; init; }

    public string? ExplicitIntentId { get; init; }

    public required IReadOnlyDictionary<string, string> Parameters { get; init; }

    public required Uri ApiBaseUri { get; init; }

    public string? AccessToken { get; init; }

    public required StatusQueryOutputFormat OutputFormat { get; init; }

    public required string QueryText { get; init; }
}
