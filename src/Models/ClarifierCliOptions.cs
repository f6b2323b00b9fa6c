/*
 * Immutable record holding the input for one clarifier CLI command. Only Command must be set;
 * every other value is optional and left null or defaulted when the caller does not give it. The
 * fields fall into groups by name: target identifiers, API connection, request details, response
 * details and resolution details.
 */
using System;
using System.Collections.Generic;
using WelsaTo.Core.Models;

namespace WelsaTo.Cli.Models;

public sealed record ClarifierCliOptions
{
    /// <summary>
    /// Marked required, so an object initializer that omits Command fails to compile.
    /// </summary>
    public required ClarifierCommand Command { get; init; }

    public Guid? WorkspaceId { get; init; }

    public Guid? TaskId { get; init; }

    public Guid? TaskExecutionId { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    /// <summary>
    /// Defaults to "json" when not set; this record does not check the value.
    /// </summary>
    public string OutputFormat { get; init; } = "json";

    public string? Summary { get; init; }

    public string? Prompt { get; init; }

    public string? Channel { get; init; }

    public string? Trigger { get; init; }

    public string? ExternalReference { get; init; }

    public string? ExternalUrl { get; init; }

    public string? Recipient { get; init; }

    public string? RequestedBy { get; init; }

    public string? RequestedByDisplayName { get; init; }

    /// <summary>
    /// Keys are compared case-insensitively, so "Source" and "source" are the same entry; a
    /// dictionary assigned through init replaces this one and keeps its own comparer.
    /// </summary>
    public Dictionary<string, string> PromptMetadata { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Evidence { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<string> Questions { get; init; } = [];

    public string? Responder { get; init; }

    public string? ResponderDisplayName { get; init; }

    public string? ResponderEmail { get; init; }

    public string? ResponseMessage { get; init; }

    public string? ResponseChannel { get; init; }

    public DateTimeOffset? ResponseReceivedAt { get; init; }

    public string? ResponseExternalReference { get; init; }

    /// <summary>
    /// Same case-insensitive default as the other metadata dictionaries.
    /// </summary>
    public Dictionary<string, string> ResponseMetadata { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public string? Outcome { get; init; }

    public string? ResolutionNotes { get; init; }

    public string? Actor { get; init; }

    public string? ActorDisplayName { get; init; }

    public string? ActorEmail { get; init; }

    public DateTimeOffset? OccurredAt { get; init; }

    public string? FollowUpMessage { get; init; }

    public string? FollowUpChannel { get; init; }

    public Dictionary<string, string> ResolutionMetadata { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
