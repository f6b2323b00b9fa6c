/*
 * Turns raw command-line arguments into AgentPerformanceCliOptions for "analytics
 * agent-performance export", or into a failure result that says whether usage should be shown.
 * Checks run in a fixed order: empty input, the two leading command words, any help flag, the
 * subcommand, and then each option from the fourth argument on. An option takes its value after an
 * equals sign, or from the next argument when that does not start with "--". A later repeat of an
 * option replaces the earlier one. Only syntax and value shape are checked here; workspace, URL
 * and token fallbacks are left to the command handler.
 */
using System;
using System.Linq;

using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses command-line arguments for agent performance analytics commands.
/// </summary>
public sealed class AgentPerformanceCommandParser
{
    /// <summary>
    /// Verbatim string, so its line breaks and indentation are printed as written.
    /// </summary>
    private const string UsageText = @"Usage:
  welsato analytics agent-performance export [options]

Options:
  --workspace-id <guid>       Workspace identifier.
  --api-base-url <uri>        WelsaTo API base URL.
  --access-token <token>      Bearer token for the WelsaTo API.
  --output <table|json|csv>   Output format (defaults to table).
  --agent <filter>            Optional agent filter (case-insensitive substring).
  --task-type <filter>        Optional task type filter (case-insensitive substring).
  --help                      Display this message.";

    /// <summary>
    /// Parses the supplied arguments into an <see cref="AgentPerformanceCliOptions"/>.
    /// </summary>
    public static AgentPerformanceCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return AgentPerformanceCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        if (!IsAgentPerformanceCommand(args))
        {
            return AgentPerformanceCommandParseResult.Failure("Unsupported command. Use 'welsato analytics agent-performance'.", showUsage: true);
        }

        // A help flag anywhere in the arguments wins over every later check, even an invalid
        // subcommand. The failure has no message, so only usage is printed. The flag is matched
        // even where it stands as another option's value, as in "--agent -h".
        if (ContainsHelpFlag(args))
        {
            return AgentPerformanceCommandParseResult.Failure(null, showUsage: true);
        }

        if (args.Length < 3)
        {
            return AgentPerformanceCommandParseResult.Failure("An agent-performance subcommand is required (export).", showUsage: true);
        }

        var subCommand = args[2];
        // Every subcommand maps to Export, so the check below is what rejects any word other than
        // "export", compared case-insensitively.
        var command = subCommand switch
        {
            var value when string.Equals(value, "export", StringComparison.OrdinalIgnoreCase) => AgentPerformanceCommand.Export,
            _ => AgentPerformanceCommand.Export
        };

        if (command == AgentPerformanceCommand.Export && !string.Equals(subCommand, "export", StringComparison.OrdinalIgnoreCase))
        {
            return AgentPerformanceCommandParseResult.Failure($"Unsupported subcommand '{subCommand}'.", showUsage: true);
        }

        var options = new AgentPerformanceCliOptions { Command = command };

        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        AgentPerformanceOutputFormat? outputFormat = null;
        string? agentFilter = null;
        string? taskTypeFilter = null;

        // Options start at index 3, after "analytics", "agent-performance" and the subcommand.
        for (var i = 3; i < args.Length; i++)
        {
            var token = args[i];
            // Positional arguments are not accepted after the subcommand.
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return AgentPerformanceCommandParseResult.Failure($"Unexpected argument '{token}'.", showUsage: true);
            }

            string option;
            string? value = null;

            var equalsIndex = token.IndexOf('=');
            // The index must lie past the leading "--". "--output=json" splits into "--output" and
            // "json", while "--agent=" gives an empty value that the option's own check rejects.
            if (equalsIndex > 1)
            {
                option = token[..equalsIndex];
                value = token[(equalsIndex + 1)..];
            }
            else
            {
                option = token;
                // A value cannot begin with "--", so "--agent --output json" leaves --agent
                // without a value and fails.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    value = args[++i];
                }
            }

            // Option names are matched case-sensitively, unlike the command words, the help flag
            // and the --output value.
            switch (option)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var parsedWorkspaceId))
                    {
                        return AgentPerformanceCommandParseResult.Failure("--workspace-id requires a valid GUID value.", showUsage: true);
                    }
                    workspaceId = parsedWorkspaceId;
                    break;
                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentPerformanceCommandParseResult.Failure("--api-base-url requires a value.", showUsage: true);
                    }
                    apiBaseUrl = value.Trim();
                    break;
                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentPerformanceCommandParseResult.Failure("--access-token requires a value.", showUsage: true);
                    }
                    accessToken = value.Trim();
                    break;
                case "--output":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentPerformanceCommandParseResult.Failure("--output requires a value (table, json, or csv).", showUsage: true);
                    }

                    // Format names are trimmed and lower-cased, so "JSON" is accepted; the error
                    // message echoes the value as typed.
                    switch (value.Trim().ToLowerInvariant())
                    {
                        case "table":
                            outputFormat = AgentPerformanceOutputFormat.Table;
                            break;
                        case "json":
                            outputFormat = AgentPerformanceOutputFormat.Json;
                            break;
                        case "csv":
                            outputFormat = AgentPerformanceOutputFormat.Csv;
                            break;
                        default:
                            return AgentPerformanceCommandParseResult.Failure($"Unsupported output format '{value}'.", showUsage: true);
                    }
                    break;
                case "--agent":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentPerformanceCommandParseResult.Failure("--agent requires a value.", showUsage: true);
                    }
                    agentFilter = value.Trim();
                    break;
                case "--task-type":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentPerformanceCommandParseResult.Failure("--task-type requires a value.", showUsage: true);
                    }
                    taskTypeFilter = value.Trim();
                    break;
                default:
                    return AgentPerformanceCommandParseResult.Failure($"Unrecognized option '{option}'.", showUsage: true);
            }
        }

        // The collected values are applied in one with expression after the loop, keeping the
        // command set above. Options never given stay null so the handler can apply its own
        // fallbacks.
        options = options with
        {
            WorkspaceId = workspaceId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            AgentFilter = agentFilter,
            TaskTypeFilter = taskTypeFilter
        };

        return AgentPerformanceCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        // Compared case-insensitively, so "--HELP" and "-H" also count.
        return args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsAgentPerformanceCommand(string[] args)
    {
        // The two command words must be the first two arguments, in this order.
        return args.Length >= 2 &&
            string.Equals(args[0], "analytics", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(args[1], "agent-performance", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the CLI usage text for agent performance analytics commands.
    /// </summary>
    public static string GetUsage()
    {
        return UsageText;
    }
}
