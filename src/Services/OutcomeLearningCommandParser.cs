/*
 * Checks a raw argument array for the outcome-learning proposals commands and builds the options
 * record that the handler resolves further. Parse checks, in order, the fixed leading words, any
 * help flag, and the subcommand in the third position. It then walks the remaining tokens as
 * --name value or --name=value pairs. A failure returns a parse result flagged to show the usage
 * text instead of throwing.
 */
namespace WelsaTo.Cli.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using WelsaTo.Cli.Models;

/// <summary>
/// Parses command-line arguments for outcome learning automation CLI commands.
/// </summary>
public static class OutcomeLearningCommandParser
{
    /// <summary>
    /// Printed whenever a failure result asks for usage; GetUsage exposes it.
    /// </summary>
    private const string UsageText = """
        Usage:
          welsato outcome-learning proposals list [options]
          welsato outcome-learning proposals approve --proposal-id <guid> [options]
          welsato outcome-learning proposals reject --proposal-id <guid> [options]
          welsato outcome-learning proposals expire --proposal-id <guid> [options]

        Options:
          --workspace-id <guid>       Workspace identifier.
          --proposal-id <guid>        Proposal identifier for approve/reject/expire.
          --status <value>            Optional status filter for list (pending, approved, rejected, expired).
          --reason <text>             Optional reason when transitioning proposals.
          --api-base-url <uri>        WelsaTo API base URL.
          --access-token <token>      Bearer token for the WelsaTo API.
          --output <table|json>       Output format (default table).
          --help                      Display this message.
        """;

    /// <summary>
    /// Expected layout: args[0] is outcome-learning, args[1] is proposals, args[2] is the
    /// subcommand, and options start at args[3]. For example: outcome-learning proposals approve
    /// --proposal-id &lt;guid&gt; --reason=stale.
    /// </summary>
    public static OutcomeLearningCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return OutcomeLearningCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        if (!IsOutcomeLearningCommand(args))
        {
            return OutcomeLearningCommandParseResult.Failure(
                "Unsupported command. Use 'welsato outcome-learning proposals'.",
                showUsage: true);
        }

        // Checked before the subcommand, so "outcome-learning proposals --help" shows usage
        // without an error. It matches --help or -h in any position and any case, and returns a
        // failure with no message so that only the usage prints.
        if (ContainsHelpFlag(args))
        {
            return OutcomeLearningCommandParseResult.Failure(message: null, showUsage: true);
        }

        if (args.Length < 3)
        {
            return OutcomeLearningCommandParseResult.Failure(
                "A proposals subcommand is required (list, approve, reject, expire).",
                showUsage: true);
        }

        // Unrecognized names map to List as a placeholder so that the check below can reject them:
        // "remove" becomes List, does not equal "list", and fails.
        var subCommand = args[2];
        var command = subCommand.ToLowerInvariant() switch
        {
            "list" => OutcomeLearningCommand.List,
            "approve" => OutcomeLearningCommand.Approve,
            "reject" => OutcomeLearningCommand.Reject,
            "expire" => OutcomeLearningCommand.Expire,
            _ => OutcomeLearningCommand.List,
        };

        if ((command == OutcomeLearningCommand.List &&
             !string.Equals(subCommand, "list", StringComparison.OrdinalIgnoreCase)) ||
            (command != OutcomeLearningCommand.List &&
             !string.Equals(subCommand, "approve", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(subCommand, "reject", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(subCommand, "expire", StringComparison.OrdinalIgnoreCase)))
        {
            return OutcomeLearningCommandParseResult.Failure(
                $"Unsupported proposals subcommand '{subCommand}'.",
                showUsage: true);
        }

        // The options record is immutable; each recognized option below rebinds it with a
        // with-expression, so a repeated option keeps its last value.
        var options = new OutcomeLearningCliOptions { Command = command };

        for (var index = 3; index < args.Length; index++)
        {
            var token = args[index];
            // Bare words after the subcommand are rejected, which also means a single-dash form
            // such as -h never reaches the option switch.
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return OutcomeLearningCommandParseResult.Failure(
                    $"Unexpected argument '{token}'.",
                    showUsage: true);
            }

            var name = token;
            string? value = null;
            var equalsIndex = token.IndexOf('=');

            // Every token here starts with "--", so '=' can only occur at index 2 or later. Such a
            // token is split at its first '=', and "--status=" yields an empty value.
            if (equalsIndex > 1)
            {
                name = token[..equalsIndex];
                value = token[(equalsIndex + 1)..];
            }
            else
            {
                // Without '=', the next argument becomes the value unless it starts with "--". In
                // "--reason --output json" the reason gets null and --output is parsed next.
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    value = args[++index];
                }
            }

            // Option names are matched case-sensitively, unlike the subcommand, so --Output is
            // reported as unrecognized.
            switch (name)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var workspaceId))
                    {
                        return OutcomeLearningCommandParseResult.Failure(
                            "--workspace-id requires a valid GUID value.",
                            showUsage: true);
                    }

                    options = options with { WorkspaceId = workspaceId };
                    break;
                case "--proposal-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var proposalId))
                    {
                        return OutcomeLearningCommandParseResult.Failure(
                            "--proposal-id requires a valid GUID value.",
                            showUsage: true);
                    }

                    options = options with { ProposalId = proposalId };
                    break;
                case "--status":
                    // Status and reason are stored without validation; the handler checks status
                    // only for list and trims or drops the reason.
                    options = options with { Status = value?.Trim() };
                    break;
                case "--reason":
                    options = options with { Reason = value };
                    break;
                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return OutcomeLearningCommandParseResult.Failure(
                            "--api-base-url requires a value.",
                            showUsage: true);
                    }

                    options = options with { ApiBaseUrl = value.Trim() };
                    break;
                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return OutcomeLearningCommandParseResult.Failure(
                            "--access-token requires a value.",
                            showUsage: true);
                    }

                    options = options with { AccessToken = value.Trim() };
                    break;
                case "--output":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return OutcomeLearningCommandParseResult.Failure(
                            "--output requires a value.",
                            showUsage: true);
                    }

                    var normalizedOutput = value.Trim();
                    if (!string.Equals(normalizedOutput, "table", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(normalizedOutput, "json", StringComparison.OrdinalIgnoreCase))
                    {
                        return OutcomeLearningCommandParseResult.Failure(
                            "Unsupported output format. Use 'table' or 'json'.",
                            showUsage: true);
                    }

                    // Stored trimmed but in its original casing; the handler ignores case when
                    // choosing the format.
                    options = options with { OutputFormat = normalizedOutput };
                    break;
                // Reached by forms such as "--help=x", which ContainsHelpFlag misses because it
                // compares whole tokens.
                case "--help":
                    return OutcomeLearningCommandParseResult.Failure(message: null, showUsage: true);
                default:
                    return OutcomeLearningCommandParseResult.Failure(
                        $"Unrecognized option '{name}'.",
                        showUsage: true);
            }
        }

        // Enforced here so that a missing id is reported with usage before any configuration or
        // network work; the handler repeats the check.
        if (command != OutcomeLearningCommand.List)
        {
            if (!options.ProposalId.HasValue)
            {
                return OutcomeLearningCommandParseResult.Failure(
                    "--proposal-id is required for approve, reject, or expire.",
                    showUsage: true);
            }
        }

        return OutcomeLearningCommandParseResult.Success(options);
    }

    public static string GetUsage() => UsageText;

    private static bool ContainsHelpFlag(IEnumerable<string> args)
        => args.Any(arg =>
            string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A string array satisfies IReadOnlyList, so Parse passes args directly; fewer than two
    /// elements fails.
    /// </summary>
    private static bool IsOutcomeLearningCommand(IReadOnlyList<string> args)
        => args.Count >= 2 &&
           string.Equals(args[0], "outcome-learning", StringComparison.OrdinalIgnoreCase) &&
           string.Equals(args[1], "proposals", StringComparison.OrdinalIgnoreCase);
}
