/*
 * Turns a notification routing configuration into text, either an indented JSON document or a
 * readable table, picked by the resolved output format. Format checks both arguments and sends
 * every format other than Table to the JSON path. The JSON path projects events and rules into
 * anonymous objects, writing enum values as their names. The table path lists events sorted by
 * display name, then rules sorted by event id, and labels each rule with its event's display name
 * through a case-insensitive lookup.
 */
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Notifications;

namespace WelsaTo.Cli.Services;

public sealed class NotificationRoutingFormatter
{
    /// <summary>
    /// Shared by every JSON call, so output is always indented and property names are camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Format(NotificationRoutingConfiguration configuration, ResolvedNotificationRoutingOptions options)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(options);

        return options.OutputFormat == NotificationRoutingOutputFormat.Table
            ? FormatTable(configuration)
            : FormatJson(configuration);
    }

    /// <summary>
    /// Severity, channels and platforms are written as enum names, not numbers.
    /// </summary>
    private static string FormatJson(NotificationRoutingConfiguration configuration)
    {
        var payload = new
        {
            events = configuration.Events
                .Select(e => new
                {
                    id = e.Id,
                    displayName = e.DisplayName,
                    description = e.Description,
                    severity = e.Severity.ToString(),
                    defaultChannels = e.DefaultChannels.Select(channel => channel.ToString()).ToArray(),
                    hasActions = e.HasActions
                })
                .ToArray(),
            rules = configuration.RuleSet.Rules
                .Select(r => new
                {
                    eventId = r.EventId,
                    suppress = r.Suppress,
                    incidentRoutingTiers = r.IncidentRoutingTiers,
                    routes = r.Routes
                        .Select(route => new
                        {
                            platform = route.Platform.ToString(),
                            recipients = route.Recipients,
                            templateId = route.TemplateId
                        })
                        .ToArray()
                })
                .ToArray()
        };

        // Typing the call as object makes the serializer walk the runtime anonymous type's
        // properties.
        return JsonSerializer.Serialize<object>(payload, JsonOptions);
    }

    private static string FormatTable(NotificationRoutingConfiguration configuration)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Notification Routing Configuration");
        builder.AppendLine();

        builder.AppendLine("Events:");
        foreach (var definition in configuration.Events.OrderBy(def => def.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            builder.Append("  - ");
            builder.Append(definition.DisplayName);
            builder.Append(" (");
            builder.Append(definition.Id);
            builder.Append(")");
            builder.Append(" [");
            builder.Append(definition.Severity.ToString());
            builder.Append("] Channels: ");
            builder.AppendLine(string.Join(", ", definition.DefaultChannels.Select(channel => channel.ToString())));

            // Whitespace-only descriptions are skipped; others are trimmed and set six spaces in,
            // under their event line.
            if (!string.IsNullOrWhiteSpace(definition.Description))
            {
                builder.AppendLine("      " + definition.Description.Trim());
            }
        }

        // Event ids must be unique ignoring case, or ToDictionary throws after the events section
        // is already built.
        var definitionLookup = configuration.Events
            .ToDictionary(def => def.Id, def => def, StringComparer.OrdinalIgnoreCase);

        builder.AppendLine();
        builder.AppendLine("Rules:");
        // With no rules the section ends with one placeholder line; the early return still trims
        // the trailing newline.
        if (configuration.RuleSet.Rules.Count == 0)
        {
            builder.AppendLine("  (Using catalog defaults for all events)");
            return builder.ToString().TrimEnd();
        }

        foreach (var rule in configuration.RuleSet.Rules.OrderBy(r => r.EventId, StringComparer.OrdinalIgnoreCase))
        {
            builder.Append("  - ");
            // A rule with event id "x" and an event "X" named "Build failed" prints "Build failed
            // (x)"; a rule with no matching event prints only its id.
            if (definitionLookup.TryGetValue(rule.EventId, out var definition))
            {
                builder.Append(definition.DisplayName);
                builder.Append(" (");
                builder.Append(rule.EventId);
                builder.Append(")");
            }
            else
            {
                builder.Append(rule.EventId);
            }

            if (rule.IncidentRoutingTiers.Count > 0)
            {
                builder.Append(" [tiers: ");
                builder.Append(string.Join(", ", rule.IncidentRoutingTiers));
                builder.Append(']');
            }

            // Suppression wins: a suppressed rule prints only ": suppressed", even if it has
            // routes or tiers.
            if (rule.Suppress)
            {
                builder.AppendLine(": suppressed");
            }
            else if (rule.Routes.Count == 0)
            {
                builder.AppendLine(": catalog defaults");
            }
            else
            {
                builder.AppendLine(":");
                foreach (var route in rule.Routes)
                {
                    builder.Append("    * ");
                    builder.Append(route.Platform.ToString());
                    builder.Append(": ");
                    // An empty recipient list prints the placeholder, and null recipients become
                    // empty strings, so ["a", null] prints "a, ".
                    builder.Append(route.Recipients.Count > 0 ? string.Join(", ", route.Recipients.Select(r => r ?? string.Empty)) : "(workspace defaults)");
                    if (!string.IsNullOrWhiteSpace(route.TemplateId))
                    {
                        builder.Append(" (template: ");
                        builder.Append(route.TemplateId);
                        builder.Append(')');
                    }

                    builder.AppendLine();
                }
            }
        }

        // Removes the newline after the last line, so the text ends on content.
        return builder.ToString().TrimEnd();
    }
}
