/*
 * Builds the text shown after a successful harness run: the message, scenario, output directory
 * and a four-step checklist naming the generated files. It returns an empty string when
 * ResolvedOptions is null, which AgentHarnessCommandHandler leaves unset on every failure path.
 */
using System.Text;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Formats CLI results for human-readable output.
/// </summary>
public sealed class AgentHarnessFormatter
{
    public static string Format(AgentHarnessCliResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        if (result.ResolvedOptions is null)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        // Falls back to a generic line if the handler supplied no message.
        builder.AppendLine(result.Message ?? "Harness files generated.");
        builder.AppendLine();
        builder.AppendLine($"Scenario: {result.ResolvedOptions.Scenario}");
        builder.AppendLine($"Output: {result.ResolvedOptions.OutputDirectory}");
        builder.AppendLine();
        builder.AppendLine("Next steps:");
        builder.AppendLine("  1. Point your agent runtime at task-payload.json and shared-context.json.");
        builder.AppendLine("  2. Populate response-template.json with proposed changes before submitting results.");
        builder.AppendLine("  3. Review scoring-metadata.json to ensure success criteria are satisfied.");
        // The fourth step depends on whether a manifest was copied into the output as
        // welsato-agent.json.
        builder.AppendLine(string.IsNullOrWhiteSpace(result.ResolvedOptions.ManifestPath)
            ? "  4. Customize manifest.sample.json and pass --manifest when you are ready to validate it."
            : "  4. Update welsato-agent.json and register it via the WelsaTo CLI or API.");

        return builder.ToString();
    }
}
