/*
 * Turns an agent performance result into console text, choosing the shape from the result's
 * resolved output format. JSON serializes the snapshots with indentation, and CSV passes through
 * export content built elsewhere. Any other format builds a fixed-width table: a header, one row
 * per snapshot sorted by agent then task type, and a footer with the count and the newest update
 * time.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats agent performance data for console output.
/// </summary>
public sealed class AgentPerformanceFormatter
{
    /// <summary>
    /// Created once and reused by every JSON call; indentation puts each property on its own line.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Formats the provided result based on the resolved options.
    /// </summary>
    public static string Format(AgentPerformanceCliResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A result without resolved options throws InvalidOperationException instead of falling
        // back to a default format.
        var options = result.ResolvedOptions
            ?? throw new InvalidOperationException("Resolved options are required for formatting.");

        // Any format other than Json or Csv falls through to the table. CSV with no export yields
        // an empty string.
        return options.OutputFormat switch
        {
            AgentPerformanceOutputFormat.Json => FormatJson(result.Snapshots),
            AgentPerformanceOutputFormat.Csv => result.Export?.Content ?? string.Empty,
            _ => FormatTable(result.Snapshots, options)
        };
    }

    private static string FormatJson(IReadOnlyList<AgentPerformanceSnapshotCliDto>? snapshots)
    {
        // Null snapshots serialize as an empty JSON array, "[]", not as "null".
        snapshots ??= Array.Empty<AgentPerformanceSnapshotCliDto>();
        return JsonSerializer.Serialize(snapshots, SerializerOptions);
    }

    private static string FormatTable(IReadOnlyList<AgentPerformanceSnapshotCliDto>? snapshots, ResolvedAgentPerformanceOptions options)
    {
        snapshots ??= Array.Empty<AgentPerformanceSnapshotCliDto>();
        var builder = new StringBuilder();
        builder.AppendLine("Agent performance analytics");

        if (!string.IsNullOrWhiteSpace(options.AgentFilter))
        {
            builder.AppendLine($"Agent filter: {options.AgentFilter}");
        }

        if (!string.IsNullOrWhiteSpace(options.TaskTypeFilter))
        {
            builder.AppendLine($"Task type filter: {options.TaskTypeFilter}");
        }

        builder.AppendLine();
        // Negative widths left-align the text columns and positive widths right-align the numeric
        // ones. The same template is used for every row, so the values line up under their
        // headings.
        builder.AppendLine(
            string.Format(
                CultureInfo.InvariantCulture,
                "{0,-24} {1,-18} {2,8} {3,8} {4,8} {5,8} {6,8} {7,10} {8,9}",
                "Agent",
                "Task Type",
                "Success%",
                "Failure%",
                "Escal%",
                "Retry%",
                "Override%",
                "Overrides",
                "Avg $"));
        builder.AppendLine(new string('-', 104));

        // With no snapshots the rows and footer are skipped. This also keeps FormatMostRecent from
        // calling Max on an empty sequence, where it would throw.
        if (snapshots.Count == 0)
        {
            builder.AppendLine("(no analytics snapshots found)");
            return builder.ToString().TrimEnd();
        }

        var ordered = snapshots
            .OrderBy(static s => s.Agent)
            .ThenBy(static s => s.TaskType);

        foreach (var snapshot in ordered)
        {
            // A missing average cost shows as "-"; otherwise it gets two decimals, so 1.5 becomes
            // "1.50". The override count drops trailing zeros, so 3 prints as "3".
            builder.AppendLine(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0,-24} {1,-18} {2,8} {3,8} {4,8} {5,8} {6,8} {7,10} {8,9}",
                    snapshot.Agent,
                    snapshot.TaskType,
                    FormatRate(snapshot.SuccessRate),
                    FormatRate(snapshot.FailureRate),
                    FormatRate(snapshot.EscalationRate),
                    FormatRate(snapshot.RetryRate),
                    FormatRate(snapshot.OverrideRate),
                    snapshot.ManualOverrideCount.ToString("0.##", CultureInfo.InvariantCulture),
                    snapshot.AverageCostUsd?.ToString("0.00", CultureInfo.InvariantCulture) ?? "-"));
        }

        builder.AppendLine();
        builder.AppendLine($"Snapshots returned: {snapshots.Count.ToString(CultureInfo.InvariantCulture)} (last updated {FormatMostRecent(snapshots)})");
        // TrimEnd drops the trailing newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static string FormatRate(double? rate)
    {
        // Null, NaN and infinite rates print as "-". The percent format multiplies by 100 and
        // keeps up to two decimals, so 0.8567 becomes "85.67%" and 0.5 becomes "50%".
        if (!rate.HasValue || !double.IsFinite(rate.Value))
        {
            return "-";
        }

        return rate.Value.ToString("0.##%", CultureInfo.InvariantCulture);
    }

    private static string FormatMostRecent(IEnumerable<AgentPerformanceSnapshotCliDto> snapshots)
    {
        // Takes the newest LastUpdated across all snapshots, converts it to local time, and prints
        // it with the invariant "u" pattern.
        var mostRecent = snapshots.Max(static snapshot => snapshot.LastUpdated);
        return mostRecent.ToLocalTime().ToString("u", CultureInfo.InvariantCulture);
    }
}
