/*
 * Collects the settings for one conversation CLI invocation in a single mutable object. Command is
 * fixed when the object is created, while every other value is a nullable setter left null until
 * supplied. Three case-insensitive metadata dictionaries and a participant list are created empty
 * and filled in place.
 */
using System;
using System.Collections.Generic;
using WelsaTo.Core.Conversations;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Holds CLI options for conversation commands.
/// </summary>
public sealed class ConversationCliOptions
{
    /// <summary>
    /// Init-only, unlike the other properties, so the selected command can't change after
    /// construction.
    /// </summary>
    public ConversationCommand Command { get; init; }

    public Guid? WorkspaceId { get; set; }

    public string? ApiBaseUrl { get; set; }

    public string? AccessToken { get; set; }

    public string? OutputFormat { get; set; }

    public string? Conversation { get; set; }

    public string? Search { get; set; }

    public DateTimeOffset? UpdatedAfter { get; set; }

    public int? Take { get; set; }

    public string? Subject { get; set; }

    public ConversationThreadTopic? Topic { get; set; }

    public string? Slug { get; set; }

    /// <summary>
    /// Keys ignore case, so "Owner" and "owner" refer to the same entry; the getter-only dictionary
    /// is filled, never replaced.
    /// </summary>
    public Dictionary<string, string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts empty and cannot be replaced; participants are appended to it.
    /// </summary>
    public List<ConversationParticipantOption> Participants { get; } = [];

    public Guid? InitiatorId { get; set; }

    public ConversationParticipantRole? InitiatorRole { get; set; }

    public string? InitiatorDisplayName { get; set; }

    public string? InitialMessageBody { get; set; }

    public ConversationMessageRole? InitialMessageRole { get; set; }

    public Guid? InitialMessageAuthorId { get; set; }

    public string? InitialMessageAuthorDisplayName { get; set; }

    public DateTimeOffset? InitialMessageCreatedAt { get; set; }

    public Dictionary<string, string> InitialMessageMetadata { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string? MessageBody { get; set; }

    public ConversationMessageRole? MessageRole { get; set; }

    public Guid? MessageAuthorId { get; set; }

    public string? MessageAuthorDisplayName { get; set; }

    public DateTimeOffset? MessageCreatedAt { get; set; }

    /// <summary>
    /// Kept apart from Metadata and InitialMessageMetadata, with the same case-insensitive keys.
    /// </summary>
    public Dictionary<string, string> MessageMetadata { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Guid? MessageId { get; set; }

    public Guid? RedactionActorId { get; set; }

    public string? RedactionReason { get; set; }

    public string? ReplacementBody { get; set; }

    public DateTimeOffset? RedactedAt { get; set; }

    public string? ExportPath { get; set; }

    public bool ZipExport { get; set; }
}
