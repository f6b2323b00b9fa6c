/*
 * Renders a successful transitions result as text, as JSON or as a plain table depending on the
 * resolved output format. A result without resolved options gives an empty string.
 */
using System;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents a workitems transitions formatter.
/// </summary>
public static class WorkItemTransitionsFormatter
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Formats the result.
    /// </summary>
    /// <param name="result">The result.</param>
    /// <returns>The string.</returns>
    public static string Format(WorkItemTransitionsCliResult result)
    {
        if (result.ResolvedOptions is null)
        {
            return string.Empty;
        }

        // Any format other than json, compared without case, uses the table layout.
        if (!result.ResolvedOptions.OutputFormat.Equals("json", StringComparison.OrdinalIgnoreCase))
        {
            return FormatTable(result);
        }

        return FormatJson(result);
    }

    private static string FormatJson(WorkItemTransitionsCliResult result)
    {
        // The anonymous object serializes with these lower-case names, and command becomes "list"
        // or "apply". Whichever of transitions and updatedStatus the command did not set is still
        // written.
        var payload = new
        {
            command = result.ResolvedOptions?.Command.ToString().ToLowerInvariant(),
            transitions = result.Transitions,
            updatedStatus = result.UpdatedStatus
        };

        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    private static string FormatTable(WorkItemTransitionsCliResult result)
    {
        if (result.ResolvedOptions?.Command == WorkItemTransitionsCommand.Apply)
        {
            if (!string.IsNullOrWhiteSpace(result.UpdatedStatus))
            {
                return $"Transition applied. Updated status: {result.UpdatedStatus}";
            }

            return "Transition applied.";
        }

        var transitions = result.Transitions ?? Array.Empty<WorkItemTransitionDto>();
        if (transitions.Count == 0)
        {
            return "No transitions available.";
        }

        var builder = new StringBuilder();
        builder.AppendLine("Available transitions:");
        foreach (var transition in transitions)
        {
            // Each line reads like "- Done (31) -> Closed", with Unknown shown for a missing
            // target status. TrimEnd drops the final line break.
            builder.AppendLine($"- {transition.Name} ({transition.Id}) -> {transition.TargetStatus ?? "Unknown"}");
        }

        return builder.ToString().TrimEnd();
    }
}
