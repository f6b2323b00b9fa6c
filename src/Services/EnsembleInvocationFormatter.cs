/*
 * Renders an ensemble invocation result either as indented JSON of the whole result object or as a
 * plain-text report. The report has a summary block followed by one block per stage. Format picks
 * the branch from the resolved output format, and FormatTable builds the text in a StringBuilder
 * using invariant culture, so numbers and timestamps do not vary with the machine locale.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Ensembles;
using WelsaTo.Core.Enums;
using WelsaTo.Core.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats ensemble invocation output for CLI display.
/// </summary>
public sealed class EnsembleInvocationFormatter
{
    /// <summary>
    /// One options instance is shared by every call, since System.Text.Json caches type metadata
    /// per options instance.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Formats the supplied invocation result for output.
    /// </summary>
    /// <param name="invocation">Ensemble invocation result.</param>
    /// <param name="options">Resolved CLI options.</param>
    /// <returns>Formatted output payload.</returns>
    public static string Format(AgentEnsembleInvocationResult invocation, ResolvedEnsembleInvocationOptions options)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        ArgumentNullException.ThrowIfNull(options);

        // Only Json selects serialization. Table and any other value, including an undefined enum
        // value, fall through to the text report.
        return options.OutputFormat switch
        {
            EnsembleInvocationOutputFormat.Json =>
                JsonSerializer.Serialize(invocation, SerializerOptions),
            _ => FormatTable(invocation),
        };
    }

    private static string FormatTable(AgentEnsembleInvocationResult invocation)
    {
        var builder = new StringBuilder();

        builder.AppendLine("Ensemble Invocation Summary");
        builder.AppendLine(new string('-', 80));
        // The embedded \n characters split the summary with plain line feeds, while AppendLine
        // ends each call with Environment.NewLine. The O specifier writes timestamps in round-trip
        // ISO 8601 form.
        builder.AppendLine(string.Format(
            CultureInfo.InvariantCulture,
            "Ensemble: {0} ({1})\nVersion: {2}\nCorrelation: {3}\nStarted: {4:O}\nCompleted: {5:O}\nDuration: {6}\nStatus: {7}",
            invocation.Ensemble.Name,
            invocation.Ensemble.EnsembleId,
            invocation.Ensemble.Version,
            invocation.CorrelationId,
            invocation.StartedAt,
            invocation.CompletedAt,
            invocation.Duration,
            invocation.Succeeded ? "Success" : "Failed"));

        builder.AppendLine();
        builder.AppendLine("Stages:");
        builder.AppendLine(new string('-', 80));

        // With no stages, the output ends right after the placeholder line, with no trailing blank
        // line.
        if (invocation.StageResults.Count == 0)
        {
            builder.AppendLine("  <no stages recorded>");
            return builder.ToString();
        }

        foreach (var stage in invocation.StageResults)
        {
            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "- {0} ({1})",
                stage.Stage.Name,
                stage.Stage.StageId));

            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "  Attempts: {0} | Result: {1} | Duration: {2}",
                stage.AttemptCount,
                stage.Succeeded ? "Success" : "Failed",
                stage.Duration));

            builder.AppendLine(string.Format(
                CultureInfo.InvariantCulture,
                "  Started: {0:O}\n  Completed: {1:O}",
                stage.StartedAt,
                stage.CompletedAt));

            // Only the last entry of the stage's final result is reported. A null FinalResult or
            // an empty Results list yields null and skips the agent lines.
            var finalResult = stage.FinalResult?.Results.LastOrDefault();
            // An empty or null agent name skips the whole block, including any error message on
            // that result. Any Status other than Success reads "No".
            if (finalResult?.AgentName is { Length: > 0 })
            {
                builder.AppendLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "  Last Agent: {0} (Success: {1})",
                    finalResult.AgentName,
                    finalResult.Status == AgentResultStatus.Success ? "Yes" : "No"));

                if (!string.IsNullOrWhiteSpace(finalResult.ErrorMessage))
                {
                    builder.AppendLine(string.Format(
                        CultureInfo.InvariantCulture,
                        "  Error: {0}",
                        finalResult.ErrorMessage));
                }
            }

            // A blank line follows every stage block, including the last one.
            builder.AppendLine();
        }

        return builder.ToString();
    }
}
