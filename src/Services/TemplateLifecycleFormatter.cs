/*
 * Renders a lifecycle timeline either as indented JSON or as a text report that lists approved
 * versions and then promotions. The JSON path serializes the timeline object as it is. The table
 * path takes the template name from the resolved options and sorts each list newest first.
 * Timestamps are converted to local time and printed with the short "g" pattern of the current
 * culture.
 */
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats template lifecycle results for CLI output.
/// </summary>
public sealed class TemplateLifecycleFormatter
{
    /// <summary>
    /// Only indentation is set, so property names are written as they are declared.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    public static string FormatTimeline(TemplateLifecycleTimelineDto timeline, ResolvedTemplateLifecycleOptions options)
    {
        if (options.OutputFormat == TemplateLifecycleOutputFormat.Json)
        {
            // JSON output leaves out the template-name header that the table output prints.
            return JsonSerializer.Serialize(timeline, SerializerOptions);
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Template: {options.TemplateName}");
        sb.AppendLine();
        sb.AppendLine("Approved versions:");

        if (timeline.Versions.Count == 0)
        {
            sb.AppendLine("  (none)");
        }
        else
        {
            // Sorting newest activation first puts versions whose ActivatedAt is
            // DateTimeOffset.MinValue at the end, where they print as "unknown".
            foreach (var version in timeline.Versions.OrderByDescending(v => v.ActivatedAt))
            {
                sb.Append("  - ");
                sb.Append(version.Stage);
                sb.Append(' ');
                // A blank manifest version prints as "(no version)" so the stage is never followed
                // by empty text.
                sb.Append(string.IsNullOrWhiteSpace(version.Manifest.Version) ? "(no version)" : version.Manifest.Version);
                sb.Append(" | Activated: ");
                sb.Append(version.ActivatedAt == DateTimeOffset.MinValue ? "unknown" : version.ActivatedAt.ToLocalTime().ToString("g"));
                if (!string.IsNullOrWhiteSpace(version.ActivatedBy))
                {
                    sb.Append(" by ");
                    sb.Append(version.ActivatedBy);
                }
                if (!string.IsNullOrWhiteSpace(version.Notes))
                {
                    sb.Append(" | Notes: ");
                    sb.Append(version.Notes);
                }
                sb.AppendLine();
            }
        }

        sb.AppendLine();
        sb.AppendLine("Promotions:");
        if (timeline.Promotions.Count == 0)
        {
            sb.AppendLine("  (none)");
        }
        else
        {
            // Promotions are sorted newest request first. Unlike versions, RequestedAt is printed
            // without a MinValue check.
            foreach (var promotion in timeline.Promotions.OrderByDescending(p => p.RequestedAt))
            {
                sb.Append("  - ");
                sb.Append(promotion.TargetStage);
                sb.Append(" | State: ");
                sb.Append(promotion.State);
                sb.Append(" | Requested: ");
                sb.Append(promotion.RequestedAt.ToLocalTime().ToString("g"));
                sb.Append(" by ");
                sb.Append(promotion.RequestedBy);
                sb.AppendLine();

                // A decision line appears only when DecidedBy is non-blank. If DecisionAt is null,
                // nothing is printed after "at". Decision notes are shown only beneath a decision.
                if (!string.IsNullOrWhiteSpace(promotion.DecidedBy))
                {
                    sb.AppendLine($"      Decision: {promotion.DecidedBy} at {promotion.DecisionAt?.ToLocalTime().ToString("g")}" );
                    if (!string.IsNullOrWhiteSpace(promotion.DecisionNotes))
                    {
                        sb.AppendLine($"      Notes: {promotion.DecisionNotes}");
                    }
                }

                // The manifest summary is printed only when at least one of the two counts is
                // non-zero.
                if (promotion.Manifest.Agents.Count > 0 || promotion.Manifest.Integrations.Count > 0)
                {
                    sb.Append("      Manifest: agents=");
                    sb.Append(promotion.Manifest.Agents.Count);
                    sb.Append(", integrations=");
                    sb.Append(promotion.Manifest.Integrations.Count);
                    sb.AppendLine();
                }

                // The pattern needs a non-null Diff with HasChanges true and a non-null, non-empty
                // Entries list. A diff that reports changes but has no entries prints nothing.
                if (promotion.Diff is { HasChanges: true, Entries: var entries } && entries is { Count: > 0 })
                {
                    sb.AppendLine("      Diff:");
                    foreach (var entry in promotion.Diff.Entries)
                    {
                        sb.Append("        • ");
                        sb.Append(entry.Section);
                        if (!string.IsNullOrWhiteSpace(entry.Identifier))
                        {
                            sb.Append(" (");
                            sb.Append(entry.Identifier);
                            sb.Append(')');
                        }
                        sb.Append(" => ");
                        sb.Append(entry.Kind);
                        if (!string.IsNullOrWhiteSpace(entry.Notes))
                        {
                            sb.Append(" - ");
                            sb.Append(entry.Notes);
                        }
                        sb.AppendLine();
                    }
                }

                // A blank line separates promotions. The TrimEnd on return removes the one left
                // after the last promotion, so the text ends on content.
                sb.AppendLine();
            }
        }

        return sb.ToString().TrimEnd();
    }
}
