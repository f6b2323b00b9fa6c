/*
 * Turns an agent memory telemetry CLI result into the text the command prints, either as indented
 * JSON or as a fixed-width text table. Format picks the branch from the resolved options: the
 * Records command goes to the record list and every other command goes to the telemetry summary.
 * Each branch then splits on the output format. Missing payloads are replaced by empty ones, so
 * something is printed even when no data came back.
 */
using System.Text.Json;

using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats CLI output for agent memory telemetry commands.
/// </summary>
public static class AgentMemoryTelemetryFormatter
{
    /// <summary>
    /// Shared by every call and indented so JSON output stays readable in a terminal.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Formats the supplied result according to the CLI output format.
    /// </summary>
    public static string Format(AgentMemoryTelemetryCliResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Formatting needs the command and output format, so a result built without resolved
        // options fails here instead of printing something misleading.
        var options = result.ResolvedOptions ?? throw new InvalidOperationException("Resolved options are required for formatting.");

        // Any command other than Records falls through to the telemetry summary.
        return options.Command switch
        {
            AgentMemoryTelemetryCommand.Records => FormatRecords(result, options.OutputFormat),
            _ => FormatTelemetry(result, options.OutputFormat)
        };
    }

    private static string FormatTelemetry(AgentMemoryTelemetryCliResult result, AgentMemoryTelemetryOutputFormat outputFormat)
    {
        if (outputFormat == AgentMemoryTelemetryOutputFormat.Json)
        {
            return JsonSerializer.Serialize(result.Telemetry ?? AgentMemoryTelemetryResponseDto.Empty, SerializerOptions);
        }

        return FormatTelemetryTable(result.Telemetry ?? AgentMemoryTelemetryResponseDto.Empty);
    }

    private static string FormatRecords(AgentMemoryTelemetryCliResult result, AgentMemoryTelemetryOutputFormat outputFormat)
    {
        // A null record list is treated as empty, which prints an empty JSON array or the "No
        // records found." table.
        var records = result.Records ?? Array.Empty<AgentMemoryRecordDto>();

        if (outputFormat == AgentMemoryTelemetryOutputFormat.Json)
        {
            return JsonSerializer.Serialize(records, SerializerOptions);
        }

        return FormatRecordsTable(records);
    }

    private static string FormatTelemetryTable(AgentMemoryTelemetryResponseDto payload)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Agent memory telemetry");
        builder.AppendLine(new string('-', 28));
        builder.AppendLine($"Total records: {payload.TotalRecords.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Active records (7d): {payload.ActiveRecords.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        // The "0.####" pattern keeps up to four decimals and drops trailing zeros, so 0.123456
        // prints as 0.1235 and 0.5 as 0.5. Invariant culture keeps the decimal separator a dot
        // whatever the machine locale.
        builder.AppendLine($"Hit rate: {payload.HitRate.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Median retrieval latency (ms): {payload.MedianRetrievalLatencyMilliseconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Median persistence latency (ms): {payload.MedianPersistenceLatencyMilliseconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}");
        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static string FormatRecordsTable(IReadOnlyCollection<AgentMemoryRecordDto> records)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Agent memory records");
        builder.AppendLine(new string('-', 24));

        if (records.Count == 0)
        {
            // Returned before any TrimEnd, so the empty case is just the title, its rule and this
            // line.
            builder.Append("No records found.");
            return builder.ToString();
        }

        builder.AppendLine("Memory Id                           | Agent           | Domain          | Created (UTC)        | Tags");
        builder.AppendLine(new string('-', 102));

        foreach (var record in records)
        {
            // Null or empty tag lists show as a dash so the column is never blank.
            var tags = record.Tags is { Count: > 0 }
                ? string.Join(", ", record.Tags)
                : "-";

            // Negative alignment pads each column on the right: 34 for the id, 15 each for agent
            // and domain after truncation, and 20 for the creation time in the "u" universal
            // sortable pattern. The tags column is only capped at 40 characters, not padded.
            builder.AppendLine(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{record.MemoryId,-34} | {Truncate(record.AgentId, 15),-15} | {Truncate(record.Domain ?? "-", 15),-15} | {record.CreatedUtc,-20:u} | {Truncate(tags, 40)}"));
        }

        return builder.ToString().TrimEnd();
    }

    private static string Truncate(string value, int maxLength)
    {
        if (value.Length <= maxLength)
        {
            return value;
        }

        // Keeps maxLength - 1 characters and adds an ellipsis, so the result is exactly maxLength
        // long: a 20 character agent id with maxLength 15 becomes its first 14 characters plus
        // "…". Math.Max keeps a zero maxLength from producing a negative range.
        return value[..Math.Max(0, maxLength - 1)] + "…";
    }
}
