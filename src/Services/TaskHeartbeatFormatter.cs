/*
 * Renders a heartbeat snapshot either as indented JSON or as a plain-text report, chosen by the
 * resolved output format. Format checks its inputs and dispatches. FormatTable builds the text
 * with a StringBuilder: header fields first, then one block per pending update, with all times in
 * round-trip "O" form under the invariant culture.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;
using WelsaTo.Tasks.ContextSync;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats heartbeat snapshots for CLI output.
/// </summary>
public sealed class TaskHeartbeatFormatter
{
    /// <summary>
    /// One shared options instance is reused for every JSON call; the only change from the
    /// serializer defaults is indentation.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Formats a heartbeat snapshot according to the specified output format.
    /// </summary>
    public static string Format(TaskContextHeartbeatSnapshot snapshot, ResolvedTaskHeartbeatOptions options)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(options);

        // Only Json selects JSON; any other value of the format falls through to the table.
        return options.OutputFormat switch
        {
            TaskHeartbeatOutputFormat.Json => JsonSerializer.Serialize(snapshot, SerializerOptions),
            _ => FormatTable(snapshot)
        };
    }

    private static string FormatTable(TaskContextHeartbeatSnapshot snapshot)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Context Heartbeat Snapshot");
        builder.AppendLine(new string('-', 80));
        builder.AppendLine(string.Format(
            CultureInfo.InvariantCulture,
            "Workspace: {0}\nTask: {1}\nHeartbeat: {2:O}\nLast Acknowledged: {3}",
            snapshot.WorkspaceId,
            snapshot.TaskId,
            snapshot.HeartbeatAt,
            snapshot.LastAcknowledgedAt?.ToString("O", CultureInfo.InvariantCulture) ?? "<none>"));

        builder.AppendLine();

        // With no updates the report ends after the header and omits the 'Pending Updates'
        // section.
        if (snapshot.Updates.Count == 0)
        {
            builder.AppendLine("No pending context updates.");
            return builder.ToString();
        }

        builder.AppendLine("Pending Updates:");
        builder.AppendLine(new string('-', 80));

        foreach (var update in snapshot.Updates)
        {
            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "[{0}] {1} @ {2:O}",
                update.Source,
                update.Summary,
                update.OccurredAt));

            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "    UpdateId: {0}",
                update.UpdateId));

            // The link and disposition lines appear only when they carry information: a blank link
            // or a None disposition is left out.
            if (!string.IsNullOrWhiteSpace(update.Link))
            {
                builder.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "    Link: {0}",
                    update.Link));
            }

            if (update.Disposition != TaskContextUpdateDisposition.None)
            {
                // A disposition without a timestamp prints DateTimeOffset.MinValue in "O" form,
                // i.e. 0001-01-01T00:00:00.0000000+00:00.
                builder.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "    Disposition: {0} at {1:O}",
                    update.Disposition,
                    update.DispositionAt ?? DateTimeOffset.MinValue));
            }

            builder.AppendLine();
        }

        return builder.ToString();
    }
}
