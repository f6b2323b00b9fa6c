/*
 * Renders an incident summary either as indented camel-case JSON or as a plain-text report of
 * three totals followed by per-provider and per-project count tables. Format picks the renderer
 * and falls back to JSON for any enum value other than Table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class IntegrationIncidentsFormatter
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Format(IntegrationIncidentSummaryCliDto summary, IntegrationIncidentsOutputFormat format)
    {
        return format switch
        {
            IntegrationIncidentsOutputFormat.Json => FormatJson(summary),
            IntegrationIncidentsOutputFormat.Table => FormatTable(summary),
            _ => FormatJson(summary)
        };
    }

    private static string FormatJson(IntegrationIncidentSummaryCliDto summary)
    {
        return JsonSerializer.Serialize(summary, SerializerOptions);
    }

    private static string FormatTable(IntegrationIncidentSummaryCliDto summary)
    {
        // Column widths here must match the header text: 32-character key, then right-aligned
        // counts of widths 10, 13 and 7. Longer keys push the other columns to the right.
        List<string> lines =
        [
            $"Guardrail denials: {summary.GuardrailDenials}",
            $"Missing PAT scopes: {summary.MissingScopeFailures}",
            $"Configuration exports: {summary.ConfigurationExports}",
            string.Empty,
            "By provider:",
            "Provider                         Guardrails   MissingScopes   Exports",
        ];

        // Rows keep the order of ByProvider and are not sorted; with no rows, only the heading and
        // column header print. For example, key "Jira" with counts 3, 0 and 1 becomes "Jira"
        // padded to 32 characters, a space, then 3 right-aligned in 10 characters.
        lines.AddRange(summary.ByProvider.Select(row =>
            $"{row.Key,-32} {row.GuardrailDenials,10}   {row.MissingScopeFailures,13}   {row.ConfigurationExports,7}"));

        lines.Add(string.Empty);
        lines.Add("By project:");
        lines.Add("Project                          Guardrails   MissingScopes   Exports");

        lines.AddRange(summary.ByProject.Select(row =>
            $"{row.Key,-32} {row.GuardrailDenials,10}   {row.MissingScopeFailures,13}   {row.ConfigurationExports,7}"));

        // Lines are joined with the platform newline, and the result has no trailing newline.
        return string.Join(Environment.NewLine, lines);
    }
}
