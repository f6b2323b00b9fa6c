namespace WelsaTo.Core.Conversations;

/// <summary>
/// General is first, so an unset topic means General.
/// </summary>
public enum ConversationThreadTopic
{
    General = 0,
    Prototype = 1,
    TaskFollowUp = 2,
    Operations = 3,
}

public enum ConversationParticipantRole
{
    Human = 0,
    Agent = 1,
    System = 2,
}

public enum ConversationMessageRole
{
    User = 0,
    Agent = 1,
    System = 2,
}

public sealed class ConversationParticipantDto
{
    public Guid ParticipantId { get; init; }

    public ConversationParticipantRole Role { get; init; }

    public string? DisplayName { get; init; }
}

/// <summary>
/// One conversation thread. Participants and Metadata start empty, not null.
/// </summary>
public sealed class ConversationThreadDto
{
    public Guid Id { get; init; }

    public Guid WorkspaceId { get; init; }

    public string Slug { get; init; } = string.Empty;

    public string Subject { get; init; } = string.Empty;

    public ConversationThreadTopic Topic { get; init; }

    public Guid? CreatedBy { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    public IReadOnlyList<ConversationParticipantDto> Participants { get; init; } = [];

    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// One message of a thread; ConversationId is the thread id. Metadata starts empty, not null.
/// </summary>
public sealed class ConversationMessageDto
{
    public Guid MessageId { get; init; }

    public Guid ConversationId { get; init; }

    public ConversationMessageRole Role { get; init; }

    public string Body { get; init; } = string.Empty;

    public Guid? AuthorId { get; init; }

    public string? AuthorDisplayName { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// The first message sent along with a new thread.
/// </summary>
public sealed class ConversationMessageDraftDto
{
    public ConversationMessageRole Role { get; init; }

    public string Body { get; init; } = string.Empty;

    public Guid? AuthorId { get; init; }

    public string? AuthorDisplayName { get; init; }

    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }
}

/// <summary>
/// Body of POST /api/conversations. Participants and InitialMessage are assigned after
/// construction, so they have setters.
/// </summary>
public sealed class StartConversationRequestDto
{
    public Guid WorkspaceId { get; init; }

    public string Subject { get; init; } = string.Empty;

    public ConversationThreadTopic Topic { get; init; }

    public string? Slug { get; init; }

    public Guid? InitiatorId { get; init; }

    public ConversationParticipantRole InitiatorRole { get; init; }

    public string? InitiatorDisplayName { get; init; }

    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    public IReadOnlyList<ConversationParticipantDto>? Participants { get; set; }

    public ConversationMessageDraftDto? InitialMessage { get; set; }
}

public sealed class AppendConversationMessageRequestDto
{
    public Guid WorkspaceId { get; init; }

    public ConversationMessageRole Role { get; init; }

    public string Body { get; init; } = string.Empty;

    public Guid? AuthorId { get; init; }

    public string? AuthorDisplayName { get; init; }

    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }
}

public sealed class RedactConversationMessageRequestDto
{
    public Guid WorkspaceId { get; init; }

    public Guid? ActorId { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string? ReplacementBody { get; init; }

    public DateTimeOffset? RedactedAt { get; init; }
}

/// <summary>
/// Filters for listing threads. Take defaults to 25 and is capped at 50 by Normalize.
/// </summary>
public sealed record ConversationThreadListOptions
{
    public const int DefaultTake = 25;

    public const int MaxTake = 50;

    public ConversationThreadTopic? Topic { get; init; }

    public string? Search { get; init; }

    public DateTimeOffset? UpdatedAfter { get; init; }

    public int? Take { get; init; }

    /// <summary>
    /// Trims Search (blank becomes null) and clamps Take to 1..50, defaulting to 25. Never throws,
    /// and normalizing twice gives the same result.
    /// </summary>
    public ConversationThreadListOptions Normalize()
    {
        return this with
        {
            Search = string.IsNullOrWhiteSpace(Search) ? null : Search.Trim(),
            Take = Math.Clamp(Take ?? DefaultTake, 1, MaxTake),
        };
    }
}
