/*
 * Turns a diagnostics result into text: indented camelCase JSON of the report alone when the
 * resolved options ask for JSON, otherwise a header block and one table line per check.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats a workspace diagnostics report as a table or as JSON.
/// </summary>
public sealed class DoctorFormatter
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Format(DoctorCliResult result)
    {
        // Only the report is written as JSON: the resolved options hold the access token.
        if ((result.ResolvedOptions?.OutputFormat ?? DoctorOutputFormat.Table) == DoctorOutputFormat.Json)
        {
            return JsonSerializer.Serialize(result.Report, SerializerOptions);
        }

        // The table path needs a report; a null one throws when its workspace id is read.
        var report = result.Report!;
        var builder = new StringBuilder();
        builder.AppendLine("Workspace diagnostics");
        builder.AppendLine($"Workspace: {report.WorkspaceId:D}");
        builder.AppendLine($"Checked at: {report.Timestamp.ToString("O", CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Status: {(report.IsSuccess ? "Healthy" : "Issues found")}");
        builder.AppendLine();

        foreach (var check in report.Checks)
        {
            // Names are left-aligned in 30 columns; a longer name is not cut and pushes the status
            // and message right.
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-30} {1,-5} {2}",
                check.Name, check.IsSuccess ? "PASS" : "FAIL", check.Message));
        }

        // Trimming drops the trailing newline, and with no checks also the blank line after the
        // status.
        return builder.ToString().TrimEnd();
    }
}
