/*
 * Turns a command-line argument array into one of two results: a filled TaskHeartbeatCliOptions
 * wrapped in a successful TaskHeartbeatCommandParseResult, or a failure marked as a usage error.
 * Checks run in a fixed order: empty input, a help flag anywhere, the two leading command words,
 * each option from the third argument on, and finally the two required identifiers. The first
 * problem found ends parsing, and its message is the only one returned. GetUsage hands callers the
 * help text to show next to a failure.
 */
using System;
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses command-line arguments for the <c>welsato tasks heartbeat</c> command.
/// </summary>
public sealed class TaskHeartbeatCommandParser
{
    /// <summary>
    /// Returned verbatim by GetUsage; it documents the same option names that the switch in Parse
    /// accepts.
    /// </summary>
    private const string UsageText = """
Usage:
  welsato tasks heartbeat --task-id <guid> --agent-id <guid> [options]

Options:
  --workspace-id <guid>       Workspace identifier (falls back to task metadata or config).
  --task-id <guid>            Task identifier for the manual heartbeat.
  --agent-id <guid>           Agent identifier receiving the digest.
  --api-base-url <uri>        WelsaTo API base URL.
  --access-token <token>      Bearer token for the WelsaTo API.
  --output <table|json>       Output format.
  --help                      Display this message.
""";

    /// <summary>
    /// Parses command-line arguments and returns a parse result.
    /// </summary>
    public static TaskHeartbeatCommandParseResult Parse(string[] args)
    {
        // A null or empty array fails before any other check, so the later checks always have at
        // least one element to look at.
        if (args is null || args.Length == 0)
        {
            return TaskHeartbeatCommandParseResult.Failure("No command provided.", isUsageError: true);
        }

        // Help takes priority over every later check: 'tasks heartbeat --task-id x --help' returns
        // the usage failure with a null message instead of a GUID error. The flag is matched in
        // any position, even where it would otherwise be read as an option value.
        if (ContainsHelpFlag(args))
        {
            return TaskHeartbeatCommandParseResult.Failure(message: null, isUsageError: true);
        }

        // The first two arguments must be 'tasks' and 'heartbeat', compared case-insensitively,
        // which is why option scanning below starts at index 2.
        if (!IsTaskHeartbeatCommand(args))
        {
            return TaskHeartbeatCommandParseResult.Failure("Unsupported command. Use 'welsato tasks heartbeat'.", isUsageError: true);
        }

        // Every option is optional while scanning. A repeated option overwrites the earlier value,
        // so the last occurrence wins.
        Guid? workspaceId = null;
        Guid? taskId = null;
        Guid? agentId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? output = null;

        for (var index = 2; index < args.Length; index++)
        {
            var raw = args[index];
            // Every argument after the command words must be an option; a bare word is accepted
            // only when the previous option consumes it as its value.
            if (!raw.StartsWith("--", StringComparison.Ordinal))
            {
                return TaskHeartbeatCommandParseResult.Failure($"Unexpected argument '{raw}'.", isUsageError: true);
            }

            string optionName;
            string? value = null;

            var equalsIndex = raw.IndexOf('=');
            // Inline form: '--output=json' splits at the first '=' into optionName '--output' and
            // value 'json'. '--output=' gives an empty value, which the per-option blank checks
            // then reject.
            if (equalsIndex > 1)
            {
                optionName = raw[..equalsIndex];
                value = raw[(equalsIndex + 1)..];
            }
            else
            {
                optionName = raw;
                // Separate form: the next argument becomes the value only if it does not start
                // with '--', and ++index makes the loop skip it. '--task-id --agent-id x' leaves
                // --task-id with a null value, which then fails its GUID check.
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    value = args[++index];
                }
            }

            // Option names are matched case-sensitively, unlike the command words and the help
            // flag.
            switch (optionName)
            {
                case "--workspace-id":
                    // The three identifier options share one rule: the value must be non-blank and
                    // accepted by Guid.TryParse, otherwise the failure names the option.
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var workspaceGuid))
                    {
                        return TaskHeartbeatCommandParseResult.Failure("--workspace-id requires a valid GUID value.", isUsageError: true);
                    }

                    workspaceId = workspaceGuid;
                    break;

                case "--task-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var taskGuid))
                    {
                        return TaskHeartbeatCommandParseResult.Failure("--task-id requires a valid GUID value.", isUsageError: true);
                    }

                    taskId = taskGuid;
                    break;

                case "--agent-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var agentGuid))
                    {
                        return TaskHeartbeatCommandParseResult.Failure("--agent-id requires a valid GUID value.", isUsageError: true);
                    }

                    agentId = agentGuid;
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return TaskHeartbeatCommandParseResult.Failure("--api-base-url requires a value.", isUsageError: true);
                    }

                    // The URL and the token are only trimmed; this parser does no URI format
                    // check.
                    apiBaseUrl = value.Trim();
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return TaskHeartbeatCommandParseResult.Failure("--access-token requires a value.", isUsageError: true);
                    }

                    accessToken = value.Trim();
                    break;

                case "--output":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return TaskHeartbeatCommandParseResult.Failure("--output requires a value (table or json).", isUsageError: true);
                    }

                    output = value.Trim();
                    // The format is validated case-insensitively but stored with its original
                    // casing, so 'JSON' passes and is kept as 'JSON'.
                    if (!string.Equals(output, "table", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(output, "json", StringComparison.OrdinalIgnoreCase))
                    {
                        return TaskHeartbeatCommandParseResult.Failure("Unsupported output format. Choose 'table' or 'json'.", isUsageError: true);
                    }
                    break;

                default:
                    return TaskHeartbeatCommandParseResult.Failure($"Unrecognized option '{optionName}'.", isUsageError: true);
            }
        }

        // Required options are checked only after the whole scan. A syntax error earlier in the
        // arguments is therefore reported ahead of a missing option, and a missing --task-id is
        // reported before a missing --agent-id.
        if (taskId is null)
        {
            return TaskHeartbeatCommandParseResult.Failure("Missing required option '--task-id'.", isUsageError: true);
        }

        if (agentId is null)
        {
            return TaskHeartbeatCommandParseResult.Failure("Missing required option '--agent-id'.", isUsageError: true);
        }

        // Optional values that were never supplied stay null in the options object.
        var options = new TaskHeartbeatCliOptions
        {
            WorkspaceId = workspaceId,
            TaskId = taskId,
            AgentId = agentId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            OutputFormat = output
        };

        return TaskHeartbeatCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        // Matches '--help' or '-h' case-insensitively, and only as whole arguments. '--help=1' is
        // therefore not a help request and fails later as an unrecognized option.
        return args.Any(arg =>
            string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsTaskHeartbeatCommand(string[] args)
    {
        // Check for "tasks heartbeat" command pattern
        return args.Length >= 2 &&
               string.Equals(args[0], "tasks", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(args[1], "heartbeat", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the usage text for the task heartbeat command.
    /// </summary>
    public static string GetUsage() => UsageText;
}
