/*
 * Parses `welsato analytics agent-memory <telemetry|records> [options]` into an
 * AgentMemoryTelemetryCliOptions record, or into a failure result with an error message, or into a
 * null message for help. Parse checks the command prefix, then help, then the subcommand, and then
 * reads each option from the fourth word on. Values are gathered in locals and applied in a single
 * with expression at the end. No configuration or default values are applied here; unset options
 * stay null for AgentMemoryTelemetryCommandHandler to resolve. Every failure result passes true as
 * its second argument.
 */
using System;
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class AgentMemoryTelemetryCommandParser
{
    private const string UsageText =
        "Usage:\n" +
        "  welsato analytics agent-memory telemetry [options]\n" +
        "  welsato analytics agent-memory records [options]\n\n" +
        "Options:\n" +
        "  --workspace-id <guid>   Workspace identifier.\n" +
        "  --api-base-url <uri>    WelsaTo API base URL.\n" +
        "  --access-token <token>  Bearer token for the WelsaTo API.\n" +
        "  --agent-id <agent>      Optional agent identifier filter (records only).\n" +
        "  --tag <tag>             Optional tag filter (records only).\n" +
        "  --search <text>         Optional search phrase (records only).\n" +
        "  --limit <number>        Optional limit for returned records (records only).\n" +
        "  --output <table|json>   Output format (defaults to table).\n" +
        "  --help                  Display this message.";

    public static AgentMemoryTelemetryCommandParseResult Parse(string[]? args)
    {
        if (args is null || args.Length == 0)
        {
            return AgentMemoryTelemetryCommandParseResult.Failure("No command provided.", true);
        }

        // The prefix is checked before help, so a bare "--help" without "analytics agent-memory"
        // is reported as an unsupported command.
        if (!IsAgentMemoryTelemetryCommand(args))
        {
            return AgentMemoryTelemetryCommandParseResult.Failure(
                "Unsupported command. Use 'welsato analytics agent-memory telemetry'.",
                true);
        }

        // Any token after a valid prefix counts, values included, so "--search -h" shows help.
        if (ContainsHelpFlag(args))
        {
            return AgentMemoryTelemetryCommandParseResult.Failure(null, true);
        }

        if (args.Length < 3)
        {
            return AgentMemoryTelemetryCommandParseResult.Failure(
                "An agent-memory subcommand is required (telemetry or records).",
                true);
        }

        var subcommand = args[2];
        // Matching is case-insensitive, so "Records" selects Records. An unknown word such as
        // "stats" first maps to Telemetry and is then rejected by the check below.
        var command = subcommand.ToLowerInvariant() switch
        {
            "telemetry" => AgentMemoryTelemetryCommand.Telemetry,
            "records" => AgentMemoryTelemetryCommand.Records,
            _ => AgentMemoryTelemetryCommand.Telemetry
        };

        if (command == AgentMemoryTelemetryCommand.Telemetry
            && !string.Equals(subcommand, "telemetry", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(subcommand, "records", StringComparison.OrdinalIgnoreCase))
        {
            return AgentMemoryTelemetryCommandParseResult.Failure(
                $"Unsupported subcommand '{subcommand}'.",
                true);
        }

        var options = new AgentMemoryTelemetryCliOptions
        {
            Command = command
        };

        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? agentId = null;
        string? tag = null;
        string? search = null;
        int? limit = null;
        AgentMemoryTelemetryOutputFormat? outputFormat = null;

        // Index 3 skips "analytics", "agent-memory" and the subcommand.
        for (var index = 3; index < args.Length; index++)
        {
            var current = args[index];
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                return AgentMemoryTelemetryCommandParseResult.Failure(
                    $"Unexpected argument '{current}'.",
                    true);
            }

            var optionName = current;
            string? value = null;

            var equalsIndex = current.IndexOf('=');
            // Same inline split as the init parser: "--limit=5" gives "--limit" and "5".
            if (equalsIndex > 1)
            {
                optionName = current[..equalsIndex];
                value = current[(equalsIndex + 1)..];
            }
            else if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                value = args[++index];
            }

            // Names match case-sensitively, and a repeated option keeps its last value.
            switch (optionName)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var parsedGuid))
                    {
                        return AgentMemoryTelemetryCommandParseResult.Failure(
                            "--workspace-id requires a valid GUID value.",
                            true);
                    }

                    workspaceId = parsedGuid;
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentMemoryTelemetryCommandParseResult.Failure(
                            "--api-base-url requires a value.",
                            true);
                    }

                    apiBaseUrl = value.Trim();
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentMemoryTelemetryCommandParseResult.Failure(
                            "--access-token requires a value.",
                            true);
                    }

                    accessToken = value.Trim();
                    break;

                case "--agent-id":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentMemoryTelemetryCommandParseResult.Failure(
                            "--agent-id requires a value.",
                            true);
                    }

                    agentId = value.Trim();
                    break;

                case "--tag":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentMemoryTelemetryCommandParseResult.Failure(
                            "--tag requires a value.",
                            true);
                    }

                    tag = value.Trim();
                    break;

                case "--search":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentMemoryTelemetryCommandParseResult.Failure(
                            "--search requires a value.",
                            true);
                    }

                    search = value.Trim();
                    break;

                case "--limit":
                    // Non-numeric text and numbers outside the int range both fail TryParse and
                    // get the numeric-value message.
                    if (string.IsNullOrWhiteSpace(value) || !int.TryParse(value, out var parsedLimit))
                    {
                        return AgentMemoryTelemetryCommandParseResult.Failure(
                            "--limit requires a numeric value.",
                            true);
                    }

                    if (parsedLimit <= 0)
                    {
                        return AgentMemoryTelemetryCommandParseResult.Failure(
                            "--limit must be greater than zero.",
                            true);
                    }

                    limit = parsedLimit;
                    break;

                case "--output":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentMemoryTelemetryCommandParseResult.Failure(
                            "--output requires a value (table or json).",
                            true);
                    }

                    // The format name is compared trimmed and lower-cased, while the error message
                    // echoes the value as typed.
                    switch (value.Trim().ToLowerInvariant())
                    {
                        case "table":
                            outputFormat = AgentMemoryTelemetryOutputFormat.Table;
                            break;
                        case "json":
                            outputFormat = AgentMemoryTelemetryOutputFormat.Json;
                            break;
                        default:
                            return AgentMemoryTelemetryCommandParseResult.Failure(
                                $"Unsupported output format '{value}'.",
                                true);
                    }

                    break;

                default:
                    return AgentMemoryTelemetryCommandParseResult.Failure(
                        $"Unrecognized option '{optionName}'.",
                        true);
            }
        }

        // Filter options are stored for either subcommand; only the records call uses agent id,
        // tag, search and limit.
        options = options with
        {
            WorkspaceId = workspaceId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            AgentId = agentId,
            Tag = tag,
            Search = search,
            Limit = limit,
            OutputFormat = outputFormat
        };

        return AgentMemoryTelemetryCommandParseResult.Success(options);
    }

    public static string GetUsage() => UsageText;

    private static bool ContainsHelpFlag(string[] args)
        => args.Any(arg =>
            string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the first two words are matched here; Parse validates the subcommand separately.
    /// </summary>
    private static bool IsAgentMemoryTelemetryCommand(string[] args)
        => args.Length >= 3 &&
           string.Equals(args[0], "analytics", StringComparison.OrdinalIgnoreCase) &&
           string.Equals(args[1], "agent-memory", StringComparison.OrdinalIgnoreCase);
}
