using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Conversations;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats conversation DTOs for CLI output.
/// </summary>
public sealed class ConversationFormatter
{
    /// <summary>
    /// All four public methods share this instance, so every JSON output is indented the same way.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Any OutputFormat other than Json falls through to the multi-line text form, and a null
    /// thread or null options throws ArgumentNullException.
    /// </summary>
    public static string FormatThread(ConversationThreadDto thread, ResolvedConversationOptions options)
    {
        ArgumentNullException.ThrowIfNull(thread);
        ArgumentNullException.ThrowIfNull(options);

        return options.OutputFormat == ConversationOutputFormat.Json
            ? JsonSerializer.Serialize(thread, SerializerOptions)
            : FormatThreadTable(thread);
    }

    public static string FormatMessages(IReadOnlyList<ConversationMessageDto> messages, ResolvedConversationOptions options)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(options);

        return options.OutputFormat == ConversationOutputFormat.Json
            ? JsonSerializer.Serialize(messages, SerializerOptions)
            : FormatMessagesTable(messages);
    }

    /// <summary>
    /// exportPath and exportTimestamp only reach the text output; on the JSON branch only export is
    /// serialized, so both values are dropped.
    /// </summary>
    public static string FormatTranscriptExport(ConversationTranscriptExportCliDto export, ResolvedConversationOptions options, string? exportPath, DateTimeOffset? exportTimestamp)
    {
        ArgumentNullException.ThrowIfNull(export);
        ArgumentNullException.ThrowIfNull(options);

        return options.OutputFormat == ConversationOutputFormat.Json
            ? JsonSerializer.Serialize(export, SerializerOptions)
            : CombineTables(export, options, exportPath, exportTimestamp);
    }

    public static string FormatThreadList(IReadOnlyList<ConversationThreadDto> threads, ResolvedConversationOptions options)
    {
        ArgumentNullException.ThrowIfNull(threads);
        ArgumentNullException.ThrowIfNull(options);

        return options.OutputFormat == ConversationOutputFormat.Json
            ? JsonSerializer.Serialize(threads, SerializerOptions)
            : FormatThreadListTable(threads);
    }

    private static string FormatThreadTable(ConversationThreadDto thread)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Conversation Thread");
        builder.AppendLine(new string('-', 80));
        builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Id: {0}", thread.Id));
        builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Workspace: {0:D}", thread.WorkspaceId));
        builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Slug: {0}", thread.Slug));
        builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Subject: {0}", thread.Subject));
        builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Topic: {0}", thread.Topic));
        // "O" is the round-trip ISO 8601 pattern, so the timestamp keeps its full precision and
        // its offset.
        builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Created: {0:O} (by {1})", thread.CreatedAt, thread.CreatedBy));
        builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Updated: {0:O}", thread.UpdatedAt));
        builder.AppendLine();

        builder.AppendLine("Participants:");
        if (thread.Participants.Count == 0)
        {
            builder.AppendLine("  <none>");
        }
        else
        {
            foreach (var participant in thread.Participants)
            {
                // Whitespace-only display names count as absent, so no empty "()" is appended; a
                // participant with a name prints as "  - <guid> [<role>] (<name>)".
                var nameSuffix = string.IsNullOrWhiteSpace(participant.DisplayName)
                    ? string.Empty
                    : string.Format(CultureInfo.InvariantCulture, " ({0})", participant.DisplayName);

                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  - {0:D} [{1}]{2}", participant.ParticipantId, participant.Role, nameSuffix));
            }
        }

        builder.AppendLine();

        builder.AppendLine("Metadata:");
        if (thread.Metadata.Count == 0)
        {
            builder.AppendLine("  <none>");
        }
        else
        {
            // Sorting by key makes the output independent of dictionary order, and because OrderBy
            // is stable, keys that differ only in case keep their source order.
            foreach (var kvp in thread.Metadata.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  - {0}: {1}", kvp.Key, kvp.Value));
            }
        }

        return builder.ToString();
    }

    private static string FormatMessagesTable(IReadOnlyList<ConversationMessageDto> messages)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Conversation Messages");
        builder.AppendLine(new string('-', 80));

        // Returns early, so an empty list shows only the placeholder, with no closing rule after
        // it.
        if (messages.Count == 0)
        {
            builder.AppendLine("<no messages>");
            return builder.ToString();
        }

        foreach (var message in messages)
        {
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0}] {1:O}", message.Role, message.CreatedAt));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "MessageId: {0}", message.MessageId));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Conversation: {0}", message.ConversationId));
            // An Author line is written only when an id or a display name is present; with only a
            // name it reads "Author: <unknown> (<name>)".
            if (message.AuthorId.HasValue || !string.IsNullOrWhiteSpace(message.AuthorDisplayName))
            {
                var authorLabel = string.IsNullOrWhiteSpace(message.AuthorDisplayName)
                    ? string.Empty
                    : string.Format(CultureInfo.InvariantCulture, " ({0})", message.AuthorDisplayName);

                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Author: {0}{1}", message.AuthorId?.ToString("D", CultureInfo.InvariantCulture) ?? "<unknown>", authorLabel));
            }

            builder.AppendLine("Body:");
            // The body is written verbatim, so a multi-line body is not indented under its
            // heading.
            builder.AppendLine(message.Body);

            if (message.Metadata.Count > 0)
            {
                builder.AppendLine("Metadata:");
                foreach (var kvp in message.Metadata.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  - {0}: {1}", kvp.Key, kvp.Value));
                }
            }

            // Every message ends with its own rule, so a non-empty list always finishes with a
            // dashed line.
            builder.AppendLine(new string('-', 80));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Gives a compact per-thread view without Id, workspace or creation data, and the participants
    /// are reduced to a short summary.
    /// </summary>
    private static string FormatThreadListTable(IReadOnlyList<ConversationThreadDto> threads)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Conversation Threads");
        builder.AppendLine(new string('-', 80));
        if (threads.Count == 0)
        {
            builder.AppendLine("<no conversations>");
            return builder.ToString();
        }

        foreach (var thread in threads)
        {
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Subject: {0}", thread.Subject));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Slug: {0}", thread.Slug));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Topic: {0}", thread.Topic));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Updated: {0:O}", thread.UpdatedAt));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Participants: {0}", BuildParticipantSummary(thread)));
            builder.AppendLine(new string('-', 80));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Runs only when OutputFormat is not Json, so calling FormatThread and FormatMessages with the
    /// same options returns their text tables, never JSON.
    /// </summary>
    private static string CombineTables(
        ConversationTranscriptExportCliDto export,
        ResolvedConversationOptions options,
        string? exportPath,
        DateTimeOffset? exportTimestamp)
    {
        var builder = new StringBuilder();
        // TrimEnd strips each section's trailing newlines, so exactly one blank line separates the
        // thread from the messages.
        builder.AppendLine(FormatThread(export.Thread, options).TrimEnd());
        builder.AppendLine();
        builder.AppendLine(FormatMessages(export.Messages, options).TrimEnd());

        // The summary block appears only if a non-blank path or a timestamp was given, and each
        // line inside it is also optional.
        if (!string.IsNullOrWhiteSpace(exportPath) || exportTimestamp.HasValue)
        {
            builder.AppendLine();
            builder.AppendLine("Export Summary");
            builder.AppendLine(new string('-', 80));
            if (!string.IsNullOrWhiteSpace(exportPath))
            {
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Path: {0}", exportPath));
            }

            if (exportTimestamp.HasValue)
            {
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "Timestamp: {0:O}", exportTimestamp.Value));
            }
        }

        // The final TrimEnd leaves no trailing newline, unlike the other table builders, whose
        // output ends with one.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Lists at most five participant labels and counts the rest as "+N more".
    /// </summary>
    private static string BuildParticipantSummary(ConversationThreadDto thread)
    {
        if (thread.Participants.Count == 0)
        {
            return "<none>";
        }

        // Each label is the trimmed display name, or the role when the name is blank; with seven
        // participants the result is five labels followed by " +2 more".
        var summary = thread.Participants
            .Select(p => string.IsNullOrWhiteSpace(p.DisplayName)
                ? p.Role.ToString()
                : p.DisplayName.Trim())
            .Take(5)
            .ToList();

        var display = string.Join(", ", summary);
        // True only when more than five participants exist, because Take(5) caps the summary.
        if (thread.Participants.Count > summary.Count)
        {
            display += string.Format(CultureInfo.InvariantCulture, " +{0} more", thread.Participants.Count - summary.Count);
        }

        return display;
    }
}
