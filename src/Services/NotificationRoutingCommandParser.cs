/*
 * Turns raw command-line arguments for "notifications routing" into an options record, or into a
 * failure holding a message and a flag to show usage. The checks run in a fixed order, and the
 * first problem found is returned: arguments present, the two command words, a help flag anywhere,
 * the subcommand, then options from index 3 onward. Values are checked only for form here; no
 * configuration fallbacks or defaults are applied.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class NotificationRoutingCommandParser
{
    private const string UsageText = "Usage:\n"
        + "  welsato notifications routing export [options]\n"
        + "  welsato notifications routing apply --file <path> [options]\n\n"
        + "Options:\n"
        + "  --workspace-id <guid>       Workspace identifier.\n"
        + "  --api-base-url <uri>        WelsaTo API base URL.\n"
        + "  --access-token <token>      Bearer token for the WelsaTo API.\n"
        + "  --output <json|table>       Output format (defaults to json).\n"
        + "  --file <path>               Path to routing rule set JSON (apply command only).\n"
        + "  --help                      Display this message.";

    public static NotificationRoutingCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return NotificationRoutingCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        if (!IsNotificationsRoutingCommand(args))
        {
            return NotificationRoutingCommandParseResult.Failure("Unsupported command. Use 'welsato notifications routing'.", showUsage: true);
        }

        // Help is checked over all arguments before anything else. For example, "notifications
        // routing --access-token -h" shows usage with a null error instead of taking "-h" as the
        // token.
        if (ContainsHelpFlag(args))
        {
            return NotificationRoutingCommandParseResult.Failure(errorMessage: null, showUsage: true);
        }

        if (args.Length < 3)
        {
            return NotificationRoutingCommandParseResult.Failure("A subcommand is required (export or apply).", showUsage: true);
        }

        // The subcommand is case-insensitive, but option names below are matched with
        // case-sensitive ordinal comparison.
        var subcommand = args[2].ToLowerInvariant();
        NotificationRoutingCommand command;
        switch (subcommand)
        {
            case "export":
                command = NotificationRoutingCommand.Export;
                break;

            case "apply":
                command = NotificationRoutingCommand.Apply;
                break;

            default:
                return NotificationRoutingCommandParseResult.Failure($"Unsupported subcommand '{args[2]}'.", showUsage: true);
        }

        var options = new NotificationRoutingCliOptions { Command = command };

        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? outputFormat = null;
        string? filePath = null;

        for (var i = 3; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                return NotificationRoutingCommandParseResult.Failure($"Unexpected argument '{arg}'.", showUsage: true);
            }

            string? name = arg;
            string? value = null;

            var equalsIndex = arg.IndexOf('=');
            // Arguments already start with "--", so any '=' is at index 2 or later. The split is
            // at the first '=': "--file=a=b" gives the value "a=b".
            if (equalsIndex > 1)
            {
                name = arg[..equalsIndex];
                value = arg[(equalsIndex + 1)..];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                value = args[++i];
            }

            // A repeated option overwrites the earlier value, so the last occurrence wins.
            switch (name)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var parsedWorkspace))
                    {
                        return NotificationRoutingCommandParseResult.Failure("--workspace-id requires a valid GUID value.", showUsage: true);
                    }

                    workspaceId = parsedWorkspace;
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return NotificationRoutingCommandParseResult.Failure("--api-base-url requires a value.", showUsage: true);
                    }

                    apiBaseUrl = value.Trim();
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return NotificationRoutingCommandParseResult.Failure("--access-token requires a value.", showUsage: true);
                    }

                    accessToken = value.Trim();
                    break;

                case "--output":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return NotificationRoutingCommandParseResult.Failure("--output requires a value (json or table).", showUsage: true);
                    }

                    outputFormat = value.Trim();
                    // The format is validated case-insensitively but stored as typed, for example
                    // "TABLE".
                    if (!string.Equals(outputFormat, "json", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(outputFormat, "table", StringComparison.OrdinalIgnoreCase))
                    {
                        return NotificationRoutingCommandParseResult.Failure("Unsupported output format. Use 'json' or 'table'.", showUsage: true);
                    }

                    break;

                case "--file":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return NotificationRoutingCommandParseResult.Failure("--file requires a path to a JSON payload.", showUsage: true);
                    }

                    filePath = value.Trim();
                    break;

                default:
                    return NotificationRoutingCommandParseResult.Failure($"Unrecognized option '{name}'.", showUsage: true);
            }
        }

        // Apply cannot pass the parser without --file.
        if (command == NotificationRoutingCommand.Apply && string.IsNullOrWhiteSpace(filePath))
        {
            return NotificationRoutingCommandParseResult.Failure("--file is required when applying routing rules.", showUsage: true);
        }

        // The with-expression builds a new record carrying the command plus all parsed values;
        // unset options stay null.
        options = options with
        {
            WorkspaceId = workspaceId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            FilePath = filePath
        };

        return NotificationRoutingCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args)
        => args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the first two arguments are checked, case-insensitively.
    /// </summary>
    private static bool IsNotificationsRoutingCommand(string[] args)
        => args.Length >= 2
           && string.Equals(args[0], "notifications", StringComparison.OrdinalIgnoreCase)
           && string.Equals(args[1], "routing", StringComparison.OrdinalIgnoreCase);

    public static string GetUsage() => UsageText;
}
