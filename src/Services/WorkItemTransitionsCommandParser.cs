/*
 * Turns raw command-line arguments into WorkItemTransitionsCliOptions, or into a failure that asks
 * for usage text. Parse checks for help first, then for the fixed words workitems transitions and
 * a list or apply subcommand. It then walks the remaining arguments as --name value pairs and
 * finally checks the required options. Values are checked here only where needed, and the output
 * format, base URL and token are left for the command handler to resolve.
 */
using System;
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents a workitems transitions command parser.
/// </summary>
public static class WorkItemTransitionsCommandParser
{
    /// <summary>
    /// Returned by GetUsage, and the options it lists match the cases that Parse accepts.
    /// </summary>
    private const string UsageText = "Usage:\n" +
        "  welsato workitems transitions list --project-key <key> --work-item-id <id> [options]\n" +
        "  welsato workitems transitions apply --project-key <key> --work-item-id <id> --transition <id|name> [options]\n" +
        "\n" +
        "Options:\n" +
        "  --project-key <key>       External project key (required).\n" +
        "  --work-item-id <id>       External work item id (required).\n" +
        "  --transition <id|name>    Transition id or display name (apply only).\n" +
        "  --comment <text>          Optional transition comment (apply only).\n" +
        "  --workspace-id <guid>     Workspace id used for token resolution.\n" +
        "  --api-base-url <uri>      WelsaTo API base URL.\n" +
        "  --access-token <token>    Bearer token for the WelsaTo API.\n" +
        "  --output <table|json>     Output format (defaults to table).\n" +
        "  --help                    Display this message.";

    /// <summary>
    /// Gets the usage.
    /// </summary>
    /// <returns>The string.</returns>
    public static string GetUsage()
    {
        return UsageText;
    }

    /// <summary>
    /// Parses the supplied value.
    /// </summary>
    /// <param name="args">The args.</param>
    /// <returns>The resulting command.</returns>
    public static WorkItemTransitionsCommandParseResult Parse(string[]? args)
    {
        // Help wins over every other check and is found at any position, including as an option
        // value, so "--comment -h" shows usage instead of parsing. Both flags are compared without
        // case.
        if (args != null && args.Any(arg => arg.Equals("--help", StringComparison.OrdinalIgnoreCase) || arg.Equals("-h", StringComparison.OrdinalIgnoreCase)))
        {
            return WorkItemTransitionsCommandParseResult.Failure(null, showUsage: true);
        }

        // Four is the shortest argument list that can pass: the two command words, a subcommand
        // and at least one option, since --project-key is required anyway.
        if (args == null || args.Length < 4)
        {
            return WorkItemTransitionsCommandParseResult.Failure("A workitems transitions subcommand is required.", showUsage: true);
        }

        // Command words and subcommands are matched without case, but option names below are
        // matched exactly, so "--Project-Key" is an unknown option.
        if (!args[0].Equals("workitems", StringComparison.OrdinalIgnoreCase)
            || !args[1].Equals("transitions", StringComparison.OrdinalIgnoreCase))
        {
            return WorkItemTransitionsCommandParseResult.Failure("Unsupported command. Use 'welsato workitems transitions'.", showUsage: true);
        }

        var command = args[2] switch
        {
            var value when value.Equals("list", StringComparison.OrdinalIgnoreCase) => WorkItemTransitionsCommand.List,
            var value when value.Equals("apply", StringComparison.OrdinalIgnoreCase) => WorkItemTransitionsCommand.Apply,
            _ => (WorkItemTransitionsCommand?)null
        };

        if (command is null)
        {
            return WorkItemTransitionsCommandParseResult.Failure($"Unsupported subcommand '{args[2]}'.", showUsage: true);
        }

        string? projectKey = null;
        string? workItemId = null;
        string? transition = null;
        string? comment = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? outputFormat = null;
        Guid? workspaceId = null;

        // Options start at index 3 and may come in any order. A repeated option overwrites the
        // earlier value.
        for (var index = 3; index < args.Length; index++)
        {
            var arg = args[index];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                return WorkItemTransitionsCommandParseResult.Failure($"Unexpected argument '{arg}'.", showUsage: true);
            }

            // The next argument counts as this option's value unless it begins with "--", so a
            // value like "--x" cannot be passed and the option gets null instead. When a value is
            // taken, index is advanced past it.
            var hasNext = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal);
            var value = hasNext ? args[++index] : null;

            switch (arg)
            {
                case "--project-key":
                    projectKey = value;
                    break;
                case "--work-item-id":
                    workItemId = value;
                    break;
                case "--transition":
                    transition = value;
                    break;
                case "--comment":
                    comment = value;
                    break;
                case "--workspace-id":
                    // Unlike the other options, the GUID is checked at this point, so a missing or
                    // malformed workspace id fails at parse time.
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var parsed))
                    {
                        return WorkItemTransitionsCommandParseResult.Failure("--workspace-id requires a valid GUID value.", showUsage: true);
                    }

                    workspaceId = parsed;
                    break;
                case "--api-base-url":
                    apiBaseUrl = value;
                    break;
                case "--access-token":
                    accessToken = value;
                    break;
                case "--output":
                    // Only the presence of a value is checked here. Whether it is table or json is
                    // decided later by the command handler.
                    if (!hasNext || string.IsNullOrWhiteSpace(value))
                    {
                        return WorkItemTransitionsCommandParseResult.Failure("--output requires a value of table or json.", showUsage: true);
                    }

                    outputFormat = value;
                    break;
                default:
                    return WorkItemTransitionsCommandParseResult.Failure($"Unknown option '{arg}'.", showUsage: true);
            }
        }

        // A string option given without a value is null at this point, so for example
        // "--project-key --work-item-id 7" fails here.
        if (string.IsNullOrWhiteSpace(projectKey))
        {
            return WorkItemTransitionsCommandParseResult.Failure("--project-key is required.", showUsage: true);
        }

        if (string.IsNullOrWhiteSpace(workItemId))
        {
            return WorkItemTransitionsCommandParseResult.Failure("--work-item-id is required.", showUsage: true);
        }

        if (command == WorkItemTransitionsCommand.Apply && string.IsNullOrWhiteSpace(transition))
        {
            return WorkItemTransitionsCommandParseResult.Failure("--transition is required for apply.", showUsage: true);
        }

        // List rejects a comment, but a --transition given with list is accepted and kept.
        if (command == WorkItemTransitionsCommand.List && !string.IsNullOrWhiteSpace(comment))
        {
            return WorkItemTransitionsCommandParseResult.Failure("--comment is only supported for apply.", showUsage: true);
        }

        // Keys and the transition are trimmed, while the comment, URL, token and output are passed
        // on as typed.
        var options = new WorkItemTransitionsCliOptions
        {
            Command = command.Value,
            ProjectKey = projectKey.Trim(),
            WorkItemId = workItemId.Trim(),
            TransitionIdOrName = transition?.Trim(),
            Comment = comment,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            WorkspaceId = workspaceId,
            OutputFormat = outputFormat
        };

        return WorkItemTransitionsCommandParseResult.Success(options);
    }
}
