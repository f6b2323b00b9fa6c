/*
 * Renders an AgentInitCliResult as console text. A result without resolved options yields only its
 * message, or an empty string. A result with resolved options yields the message followed by four
 * numbered next steps that quote the output directory.
 */
using System;
using System.Text;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class AgentInitFormatter
{
    public static string Format(AgentInitCliResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A missing ResolvedOptions marks the no-project case, so no next steps are printed.
        if (result.ResolvedOptions is null)
        {
            return result.Message ?? string.Empty;
        }

        var builder = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            builder.AppendLine(result.Message);
        }

        builder.AppendLine("Next steps:");
        builder.AppendLine($"  1. cd \"{result.ResolvedOptions.OutputDirectory}\"");
        builder.AppendLine("  2. npm install");
        builder.AppendLine("  3. npm run build");
        builder.AppendLine("  4. Review welsato-agent.json and update metadata before registering the agent.");

        return builder.ToString();
    }
}
