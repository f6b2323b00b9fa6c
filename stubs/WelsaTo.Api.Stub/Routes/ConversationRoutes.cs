// Stand-in for the WelsaTo API server: conversation threads and their messages, kept in memory.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Conversations;

namespace WelsaTo.Api.Stub;

public static class ConversationRoutes
{
    private sealed record Seed(List<ConversationThreadDto> Threads, List<ConversationMessageDto> Messages);

    private static List<ConversationThreadDto> threads = [];
    private static List<ConversationMessageDto> messages = [];

    public static void MapConversationRoutes(this WebApplication app, StubState state)
    {
        var seed = state.Section<Seed>("conversations");
        threads = seed?.Threads ?? [];
        messages = seed?.Messages ?? [];

        app.MapPost("/api/conversations", (StartConversationRequestDto body, HttpContext http) =>
        {
            if (CheckWorkspace(http, state, body.WorkspaceId) is { } denied)
            {
                return denied;
            }

            if (string.IsNullOrWhiteSpace(body.Subject) || !Enum.IsDefined(body.Topic) || !Enum.IsDefined(body.InitiatorRole)
                || body.Participants?.Any(p => !Enum.IsDefined(p.Role)) == true
                || (body.InitialMessage is { } draft && (string.IsNullOrWhiteSpace(draft.Body) || !Enum.IsDefined(draft.Role))))
            {
                return Results.BadRequest("Subject, initial message body and known enum values are required.");
            }

            lock (state.Sync)
            {
                var inWorkspace = threads.Where(t => t.WorkspaceId == body.WorkspaceId).ToList();
                var slug = string.IsNullOrWhiteSpace(body.Slug) ? Slugify(body.Subject) : body.Slug.Trim();
                if (!string.IsNullOrWhiteSpace(body.Slug) && inWorkspace.Any(t => SameSlug(t.Slug, slug)))
                {
                    return Results.Conflict($"A conversation with slug '{slug}' already exists.");
                }

                // A slug derived from the subject gets a number when it is taken.
                var baseSlug = slug;
                for (var n = 2; inWorkspace.Any(t => SameSlug(t.Slug, slug)); n++)
                {
                    slug = $"{baseSlug}-{n}";
                }

                var participants = (body.Participants ?? []).ToList();
                if (body.InitiatorId is { } initiator && participants.All(p => p.ParticipantId != initiator))
                {
                    participants.Insert(0, new ConversationParticipantDto { ParticipantId = initiator, Role = body.InitiatorRole, DisplayName = body.InitiatorDisplayName });
                }

                var now = DateTimeOffset.UtcNow;
                var thread = new ConversationThreadDto
                {
                    Id = Guid.NewGuid(),
                    WorkspaceId = body.WorkspaceId,
                    Slug = slug,
                    Subject = body.Subject.Trim(),
                    Topic = body.Topic,
                    CreatedBy = body.InitiatorId,
                    CreatedAt = now,
                    UpdatedAt = now,
                    Participants = participants,
                    Metadata = new Dictionary<string, string>(body.Metadata ?? new Dictionary<string, string>())
                };
                threads.Add(thread);

                if (body.InitialMessage is { } first)
                {
                    messages.Add(NewMessage(thread.Id, first.Role, first.Body, first.AuthorId, first.AuthorDisplayName, first.Metadata, first.CreatedAt ?? now));
                }

                return Results.Created($"/api/conversations/{thread.Id:D}", thread);
            }
        });

        app.MapGet("/api/conversations", (HttpContext http, [FromQuery] Guid? workspaceId, [FromQuery] string? search,
            [FromQuery] string? topic, [FromQuery] string? updatedAfter, [FromQuery] string? take) =>
        {
            if (CheckWorkspace(http, state, workspaceId) is { } denied)
            {
                return denied;
            }

            ConversationThreadTopic? topicFilter = null;
            if (topic is not null)
            {
                if (!Enum.TryParse<ConversationThreadTopic>(topic, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed) || int.TryParse(topic, out _))
                {
                    return Results.BadRequest($"Unknown topic '{topic}'.");
                }

                topicFilter = parsed;
            }

            DateTimeOffset? after = null;
            if (updatedAfter is not null)
            {
                if (!DateTimeOffset.TryParse(updatedAfter, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                {
                    return Results.BadRequest($"updatedAfter '{updatedAfter}' is not a timestamp.");
                }

                after = parsed;
            }

            var limit = 25;
            if (take is not null && (!int.TryParse(take, NumberStyles.Integer, CultureInfo.InvariantCulture, out limit) || limit is < 1 or > 50))
            {
                return Results.BadRequest("take must be between 1 and 50.");
            }

            lock (state.Sync)
            {
                var found = threads
                    .Where(t => t.WorkspaceId == workspaceId)
                    .Where(t => topicFilter is null || t.Topic == topicFilter)
                    .Where(t => after is null || t.UpdatedAt > after)
                    .Where(t => string.IsNullOrWhiteSpace(search)
                                || t.Subject.Contains(search, StringComparison.OrdinalIgnoreCase)
                                || t.Slug.Contains(search, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(t => t.UpdatedAt)
                    .Take(limit)
                    .ToList();
                return Results.Ok(found);
            }
        });

        app.MapGet("/api/conversations/{c}", (HttpContext http, [FromQuery] Guid? workspaceId) =>
            WithThread(http, state, workspaceId, thread => Results.Ok(thread)));

        app.MapGet("/api/conversations/{c}/messages", (HttpContext http, [FromQuery] Guid? workspaceId) =>
            WithThread(http, state, workspaceId, thread => Results.Ok(Transcript(thread.Id))));

        app.MapGet("/api/conversations/{c}/export", (HttpContext http, [FromQuery] Guid? workspaceId) =>
            WithThread(http, state, workspaceId, thread => Results.Ok(new ConversationTranscriptExportCliDto
            {
                Thread = thread,
                Messages = Transcript(thread.Id)
            })));

        app.MapPost("/api/conversations/{c}/messages", (AppendConversationMessageRequestDto body, HttpContext http, [FromQuery] Guid? workspaceId) =>
            WithThread(http, state, workspaceId, thread =>
            {
                if (body.WorkspaceId != thread.WorkspaceId || string.IsNullOrWhiteSpace(body.Body) || !Enum.IsDefined(body.Role))
                {
                    return Results.BadRequest("The workspace must match, the body must not be blank and the role must be known.");
                }

                var message = NewMessage(thread.Id, body.Role, body.Body, body.AuthorId, body.AuthorDisplayName, body.Metadata, body.CreatedAt ?? DateTimeOffset.UtcNow);
                messages.Add(message);
                Touch(thread);
                return Results.Created($"/api/conversations/{thread.Id:D}/messages/{message.MessageId:D}", message);
            }));

        // Redaction replaces the body and records who, why and when in the message's metadata; a
        // message is redacted once.
        app.MapPost("/api/conversations/{c}/messages/{messageId:guid}/redact", (Guid messageId, RedactConversationMessageRequestDto body, HttpContext http, [FromQuery] Guid? workspaceId) =>
            WithThread(http, state, workspaceId, thread =>
            {
                var index = messages.FindIndex(m => m.ConversationId == thread.Id && m.MessageId == messageId);
                if (index < 0)
                {
                    return Results.NotFound($"Message {messageId:D} was not found in conversation '{thread.Slug}'.");
                }

                if (body.WorkspaceId != thread.WorkspaceId || string.IsNullOrWhiteSpace(body.Reason))
                {
                    return Results.BadRequest("The workspace must match and a reason is required.");
                }

                var original = messages[index];
                if (original.Metadata.ContainsKey("redacted"))
                {
                    return Results.Conflict($"Message {messageId:D} is already redacted.");
                }

                var redactedAt = body.RedactedAt ?? DateTimeOffset.UtcNow;
                var metadata = new Dictionary<string, string>(original.Metadata)
                {
                    ["redacted"] = "true",
                    ["redactedBy"] = body.ActorId?.ToString("D") ?? string.Empty,
                    ["redactionReason"] = body.Reason.Trim(),
                    ["redactedAt"] = redactedAt.ToString("O", CultureInfo.InvariantCulture)
                };
                var redacted = NewMessage(thread.Id, original.Role, body.ReplacementBody ?? "[redacted]", original.AuthorId,
                    original.AuthorDisplayName, metadata, original.CreatedAt, original.MessageId);
                messages[index] = redacted;
                Touch(thread);
                return Results.Ok(redacted);
            }));
    }

    /// <summary>
    /// Finds the thread named by the raw {c} segment (slug, id, or chat/&lt;slug|id&gt;, percent-decoded
    /// once) in the caller's workspace and runs the action under the state lock.
    /// </summary>
    private static IResult WithThread(HttpContext http, StubState state, Guid? workspaceId, Func<ConversationThreadDto, IResult> action)
    {
        if (CheckWorkspace(http, state, workspaceId) is { } denied)
        {
            return denied;
        }

        var rawPath = http.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0].Split('/');
        var key = Uri.UnescapeDataString(rawPath[Array.IndexOf(rawPath, "conversations") + 1]);
        if (key.StartsWith("chat/", StringComparison.OrdinalIgnoreCase))
        {
            key = key[5..];
        }

        lock (state.Sync)
        {
            var thread = threads.FirstOrDefault(t => t.WorkspaceId == workspaceId
                && (SameSlug(t.Slug, key) || (Guid.TryParse(key, out var id) && t.Id == id)));
            return thread is null ? Results.NotFound($"Conversation '{key}' was not found.") : action(thread);
        }
    }

    private static IResult? CheckWorkspace(HttpContext http, StubState state, Guid? workspaceId)
    {
        if (workspaceId is null || workspaceId == Guid.Empty)
        {
            return Results.BadRequest("workspaceId is required.");
        }

        return state.CheckWorkspace(http, workspaceId.Value);
    }

    private static List<ConversationMessageDto> Transcript(Guid threadId) =>
        messages.Where(m => m.ConversationId == threadId).OrderBy(m => m.CreatedAt).ToList();

    private static void Touch(ConversationThreadDto thread)
    {
        threads[threads.IndexOf(thread)] = new ConversationThreadDto
        {
            Id = thread.Id,
            WorkspaceId = thread.WorkspaceId,
            Slug = thread.Slug,
            Subject = thread.Subject,
            Topic = thread.Topic,
            CreatedBy = thread.CreatedBy,
            CreatedAt = thread.CreatedAt,
            UpdatedAt = DateTimeOffset.UtcNow,
            Participants = thread.Participants,
            Metadata = thread.Metadata
        };
    }

    private static ConversationMessageDto NewMessage(Guid threadId, ConversationMessageRole role, string body, Guid? authorId,
        string? authorName, IReadOnlyDictionary<string, string>? metadata, DateTimeOffset createdAt, Guid? messageId = null) => new()
    {
        MessageId = messageId ?? Guid.NewGuid(),
        ConversationId = threadId,
        Role = role,
        Body = body.Trim(),
        AuthorId = authorId,
        AuthorDisplayName = authorName,
        CreatedAt = createdAt,
        Metadata = new Dictionary<string, string>(metadata ?? new Dictionary<string, string>())
    };

    private static bool SameSlug(string slug, string other) => string.Equals(slug, other, StringComparison.OrdinalIgnoreCase);

    private static string Slugify(string subject)
    {
        var slug = Regex.Replace(subject.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return slug.Length == 0 ? "conversation" : slug;
    }
}
