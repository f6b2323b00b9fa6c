/*
 * Renders a template dashboard as one string in one of three shapes, chosen by the resolved output
 * format: indented JSON of the whole DTO, CSV with one row per team, or an aligned text table
 * preceded by workspace-wide totals. Format checks its arguments and dispatches. FormatCsv and
 * FormatTable each build text in a StringBuilder and trim the trailing newline before returning.
 * Numbers are written with the invariant culture, so the output does not change with the machine's
 * locale. Escape applies CSV quoting to the text fields.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>Formats <see cref="TemplateDashboardDto" /> results as JSON, CSV, or a human readable table.</summary>
public sealed class TemplateDashboardFormatter
{
    /// <summary>
    /// Shared across calls; indentation makes the JSON output span multiple lines.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>Serializes the provided dashboard using the requested output format.</summary>
    /// <param name="dashboard">The dashboard document to serialize.</param>
    /// <param name="options">CLI options used to determine the output format.</param>
    /// <returns>The formatted representation.</returns>
    public static string Format(TemplateDashboardDto dashboard, ResolvedTemplateDashboardOptions options)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(options);

        // Any format other than Json or Csv, including Table, falls through to the table.
        return options.OutputFormat switch
        {
            TemplateDashboardOutputFormat.Json => JsonSerializer.Serialize(dashboard, SerializerOptions),
            TemplateDashboardOutputFormat.Csv => FormatCsv(dashboard, options),
            _ => FormatTable(dashboard, options)
        };
    }

    private static string FormatCsv(TemplateDashboardDto dashboard, ResolvedTemplateDashboardOptions options)
    {
        var builder = new StringBuilder();
        // The twelve header names follow the same order as the appends in the loop below, so
        // adding a column means changing both.
        builder.AppendLine("teamId,name,description,members,projects,repositories,totalTemplates,activeTemplates,successfulInstallations,failedInstallations,tasksCreated,tasksCompleted");

        foreach (var team in dashboard.Teams)
        {
            // A missing team id becomes an empty field rather than failing.
            var teamId = team.TeamId?.ToString() ?? string.Empty;
            builder.Append(Escape(teamId));
            builder.Append(',');
            builder.Append(Escape(team.Name));
            builder.Append(',');
            builder.Append(Escape(team.Description));
            builder.Append(',');
            // Only text fields pass through Escape, since numbers written with the invariant
            // culture carry no commas or quotes.
            builder.Append(team.MemberCount.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(team.ProjectCount.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(team.RepositoryCount.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(team.TotalTemplates.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(team.ActiveTemplates.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(team.Adoption.SuccessfulInstallations.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(team.Adoption.FailedInstallations.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(team.Adoption.TasksCreated.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(team.Adoption.TasksCompleted.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();
        }

        // TrimEnd drops the line break after the last row, and with no teams the result is the
        // header line alone.
        return builder.ToString().TrimEnd();
    }

    private static string FormatTable(TemplateDashboardDto dashboard, ResolvedTemplateDashboardOptions options)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Workspace templates: {dashboard.TotalTemplates.ToString(CultureInfo.InvariantCulture)} total");
        builder.AppendLine($"Successful installs: {dashboard.Adoption.SuccessfulInstallations.ToString(CultureInfo.InvariantCulture)}, " +
                           $"Failed installs: {dashboard.Adoption.FailedInstallations.ToString(CultureInfo.InvariantCulture)}");
        builder.AppendLine($"Tasks created: {dashboard.Adoption.TasksCreated.ToString(CultureInfo.InvariantCulture)}, " +
                           $"Tasks completed: {dashboard.Adoption.TasksCompleted.ToString(CultureInfo.InvariantCulture)}");

        // The filter is only echoed here; this method does not filter the teams itself.
        if (!string.IsNullOrWhiteSpace(options.TeamFilter))
        {
            builder.AppendLine($"Team filter: {options.TeamFilter}");
        }

        builder.AppendLine();

        // Header
        builder.AppendLine(string.Format(
            CultureInfo.InvariantCulture,
            "{0,-28} {1,7} {2,8} {3,7} {4,7} {5,7} {6,9} {7,7} {8,12} {9,13}",
            "Team", "Members", "Projects", "Repos", "Total", "Active", "Success", "Failed", "Tasks+", "Tasks✓"));

        builder.AppendLine(new string('-', 99));

        // An empty team list still prints the totals and the header, then a placeholder row.
        if (dashboard.Teams.Count == 0)
        {
            builder.AppendLine("(no teams found)");
            return builder.ToString().TrimEnd();
        }

        foreach (var team in dashboard.Teams)
        {
            // Uses the same format string as the header so the columns line up. A negative
            // alignment left-aligns the name and a positive one right-aligns the numbers. An
            // alignment is only a minimum width, so a name over 28 characters is not cut and
            // pushes the rest of its row right.
            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "{0,-28} {1,7} {2,8} {3,7} {4,7} {5,7} {6,9} {7,7} {8,12} {9,13}",
                team.Name,
                team.MemberCount,
                team.ProjectCount,
                team.RepositoryCount,
                team.TotalTemplates,
                team.ActiveTemplates,
                team.Adoption.SuccessfulInstallations,
                team.Adoption.FailedInstallations,
                team.Adoption.TasksCreated,
                team.Adoption.TasksCompleted));
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns an empty string for null or empty input. Otherwise `x,y` becomes `"x,y"` and `say
    /// "hi"` becomes `"say ""hi"""`, while text without special characters passes unchanged.
    /// </summary>
    internal static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Quotes are always doubled, but wrapping in quotes happens only when a comma, quote or
        // newline is present.
        var requiresEscaping = value.Contains(',') || value.Contains('"') || value.Contains('\n');
        var sanitized = value.Replace("\"", "\"\"");
        return requiresEscaping ? $"\"{sanitized}\"" : sanitized;
    }
}
