/*
 * Renders a command result as plain text lines: the success message, the listing name and slug,
 * the containerization flag, and the runtime and sandbox notes only when they have content.
 */
using System.Text;
using System.Text.Json;
using WelsaTo.Cli.Models;
namespace WelsaTo.Cli.Services;

/// <summary>Formats marketplace listing execution results for CLI output.</summary>
public sealed class MarketplaceListingExecutionFormatter
{
    public static string Format(MarketplaceListingExecutionCommandResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Without a draft only Message is printed. The handler's failure results set ErrorMessage
        // instead, so they format to an empty string.
        if (result.Draft is null)
        {
            return result.Message ?? string.Empty;
        }

        var execution = result.Draft.Execution;
        var sb = new StringBuilder();

        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            sb.AppendLine(result.Message);
        }

        sb.AppendLine($"Listing: {result.Draft.Name} ({result.Draft.Slug})");
        // A missing Execution prints "False".
        sb.AppendLine($"Containerized: {execution?.Containerized ?? false}");

        if (!string.IsNullOrWhiteSpace(execution?.DefaultRuntime))
        {
            sb.AppendLine($"Default Runtime: {execution.DefaultRuntime}");
        }

        if (!string.IsNullOrWhiteSpace(execution?.SandboxNotes))
        {
            sb.AppendLine($"Sandbox Notes: {execution.SandboxNotes}");
        }

        // TrimEnd drops the newline that AppendLine left after the last line.
        return sb.ToString().TrimEnd();
    }
}
