using System.Globalization;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;
/// <summary>Formats Clarifier state for CLI output.</summary>
public sealed class ClarifierFormatter
{
    /// <summary>
    /// Shared by every JSON call so the indented camelCase settings are built only once.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Format(ClarifierStateDto state, ResolvedClarifierOptions options)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);

        // Json is the only format that yields JSON. Every other value of the enum falls through to
        // the text table.
        return options.OutputFormat == ClarifierOutputFormat.Json
            ? JsonSerializer.Serialize(state, SerializerOptions)
            : FormatTable(state);
    }

    private static string FormatTable(ClarifierStateDto state)
    {
        StringBuilder builder = new();
        builder.AppendLine("Clarifier State");
        builder.AppendLine(new string('-', 80));
        // Each block of fields is one format string with embedded "\n" separators, so the whole
        // block is written by a single AppendLine. A blank channel is shown as "<unknown>" so the
        // line is never left empty.
        builder.AppendLine(string.Format(
            CultureInfo.InvariantCulture,
            "Clarifier: {0}\nWorkspace: {1}\nTask: {2}\nStatus: {3}\nChannel: {4}\nTrigger: {5}",
            state.ClarifierId,
            state.WorkspaceId,
            state.TaskId,
            state.Status,
            string.IsNullOrWhiteSpace(state.Channel) ? "<unknown>" : state.Channel,
            state.TriggerReason));
        builder.AppendLine(string.Format(
            CultureInfo.InvariantCulture,
            "Created: {0:O}\nUpdated: {1:O}\nResponse Timeout: {2}",
            state.CreatedAt,
            state.UpdatedAt,
            state.ResponseTimeoutAt?.ToString("O", CultureInfo.InvariantCulture) ?? "<none>"));

        // Summary, prompt, questions and both metadata maps are optional. Each one gets a blank
        // line and a heading only when it has content, so empty sections leave no trace in the
        // output.
        if (!string.IsNullOrWhiteSpace(state.PromptSummary))
        {
            builder.AppendLine();
            builder.AppendLine("Summary:");
            builder.AppendLine(state.PromptSummary);
        }

        if (!string.IsNullOrWhiteSpace(state.PromptBody))
        {
            builder.AppendLine();
            builder.AppendLine("Prompt:");
            builder.AppendLine(state.PromptBody);
        }

        if (state.Questions.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Questions:");
            foreach (string question in state.Questions)
            {
                builder.Append("  - ");
                builder.AppendLine(question);
            }
        }

        if (state.PromptMetadata.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Prompt Metadata:");
            foreach (KeyValuePair<string, string> pair in state.PromptMetadata)
            {
                builder.Append("  ");
                builder.Append(pair.Key);
                builder.Append(':');
                builder.Append(' ');
                builder.AppendLine(pair.Value);
            }
        }

        if (state.Evidence.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Evidence:");
            foreach (KeyValuePair<string, string> pair in state.Evidence)
            {
                builder.Append("  ");
                builder.Append(pair.Key);
                builder.Append(':');
                builder.Append(' ');
                builder.AppendLine(pair.Value);
            }
        }

        // The transcript heading is always written, even when there are no turns, so a reader can
        // tell "no turns" apart from a section that was left out.
        builder.AppendLine();
        builder.AppendLine("Transcript:");
        builder.AppendLine(new string('-', 80));

        if (state.Transcript.Count == 0)
        {
            builder.AppendLine("  <empty>");
        }
        else
        {
            // Turn numbers start at 1 and are assigned after sorting. For example, turns stored at
            // times 10:05 and 10:01 print as [1] for 10:01 and [2] for 10:05.
            int index = 1;
            // OrderBy is a stable sort, so turns with the same OccurredAt keep the order they have
            // in the list.
            foreach (ClarifierTurnDto turn in state.Transcript.OrderBy(t => t.OccurredAt))
            {
                builder.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "  [{0}] {1} @ {2:O}",
                    index++,
                    turn.Type,
                    turn.OccurredAt));
                builder.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "      Actor: {0}",
                    string.IsNullOrWhiteSpace(turn.ActorDisplayName) ? turn.Actor : turn.ActorDisplayName + " (" + turn.Actor + ")"));

                if (!string.IsNullOrWhiteSpace(turn.Channel))
                {
                    builder.AppendLine(string.Format(
                        CultureInfo.InvariantCulture,
                        "      Channel: {0}",
                        turn.Channel));
                }

                builder.AppendLine("      Message:");
                // Newlines are replaced with '↵' so each message stays on one indented line
                // beneath its "Message:" label.
                builder.AppendLine("        " + turn.Message.Replace('\n', '↵'));

                if (turn.Metadata.Count > 0)
                {
                    builder.AppendLine("      Metadata:");
                    foreach (KeyValuePair<string, string> pair in turn.Metadata)
                    {
                        builder.Append("        ");
                        builder.Append(pair.Key);
                        builder.Append(':');
                        builder.Append(' ');
                        builder.AppendLine(pair.Value);
                    }
                }

                builder.AppendLine();
            }
        }

        // Without a resolution the report ends after the transcript, with no resolution heading at
        // all.
        if (state.Resolution is null)
        {
            return builder.ToString();
        }

        builder.AppendLine("Resolution:");
        builder.AppendLine(new string('-', 80));
        builder.AppendLine(string.Format(
            CultureInfo.InvariantCulture,
            "Outcome: {0}\nOccurred: {1}\nActor: {2}",
            state.Resolution.Outcome,
            state.Resolution.OccurredAt?.ToString("O", CultureInfo.InvariantCulture) ?? "<none>",
            string.IsNullOrWhiteSpace(state.Resolution.ActorDisplayName) ? (state.Resolution.Actor ?? "<unknown>") : state.Resolution.ActorDisplayName + " (" + state.Resolution.Actor + ")"));

        if (!string.IsNullOrWhiteSpace(state.Resolution.Notes))
        {
            builder.AppendLine();
            builder.AppendLine("Notes:");
            builder.AppendLine(state.Resolution.Notes);
        }

        if (!string.IsNullOrWhiteSpace(state.Resolution.FollowUpMessage))
        {
            builder.AppendLine();
            builder.AppendLine("Follow-up:");
            builder.AppendLine(state.Resolution.FollowUpMessage);

            // The follow-up channel is printed only inside the follow-up section, so a channel
            // without a follow-up message is never shown.
            if (!string.IsNullOrWhiteSpace(state.Resolution.FollowUpChannel))
            {
                builder.AppendLine($"Channel: {state.Resolution.FollowUpChannel}");
            }
        }

        if (state.Resolution.Metadata.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Resolution Metadata:");
            foreach (KeyValuePair<string, string> pair in state.Resolution.Metadata)
            {
                builder.Append("  ");
                builder.Append(pair.Key);
                builder.Append(':');
                builder.Append(' ');
                builder.AppendLine(pair.Value);
            }
        }

        return builder.ToString();
    }
}
