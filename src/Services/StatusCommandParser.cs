/*
 * Parses the argument array for the status query command into a StatusCommandParseResult. Parse
 * checks for help first, then requires status query followed by a positional question, then reads
 * the remaining tokens as --key value or --key=value pairs. Values are checked and trimmed into
 * locals, and repeatable options gather into lists. Everything is then copied onto a
 * StatusQueryCliOptions record built from the question. The first bad token ends parsing with a
 * failure that asks for usage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses command-line arguments for the WelsaTo status query command.
/// </summary>
public sealed class StatusCommandParser
{
    private const string UsageText =
        """
Usage:
  welsato status query "<question>" [options]

Options:
  --workspace-id <guid>       Workspace identifier.
  --actor-id <id>             Actor identifier (typically an email).
  --actor-role <role>         Actor role. Repeat to supply multiple roles.
  --surface <id>              Surface identifier reported to WelsaTo.
  --intent <id>               Explicit intent identifier.
  --parameter <key=value>     Additional parameter values. Repeat for multiple entries.
  --api-base-url <uri>        WelsaTo API base URL.
  --access-token <token>      Bearer token for the WelsaTo API.
  --output <table|json>       Output format.
  --help                      Display this message.
""";

    public static StatusCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return StatusCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // Help is checked before the command words, so --help or -h anywhere returns usage with a
        // null message. This holds even with no command, or when the flag is given as an option
        // value.
        if (ContainsHelpFlag(args))
        {
            return StatusCommandParseResult.Failure(message: null, showUsage: true);
        }

        if (!IsStatusQueryCommand(args))
        {
            return StatusCommandParseResult.Failure("Unsupported command. Use 'welsato status query'.", showUsage: true);
        }

        // Indexes 0 and 1 hold status and query, so a third argument is needed for the question.
        if (args.Length < 3)
        {
            return StatusCommandParseResult.Failure("A natural language question is required.", showUsage: true);
        }

        // The question is positional and taken verbatim, even if it is blank or starts with --.
        // For status query --workspace-id x, the question becomes --workspace-id, and x then fails
        // as an unexpected argument.
        var question = args[2];
        var options = new StatusQueryCliOptions(question);

        Guid? workspaceId = null;
        string? actorId = null;
        var roles = new List<string>();
        string? surface = null;
        string? intent = null;
        var parameters = new List<string>();
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? outputFormat = null;

        // Options begin after the question; i also advances inside the loop when the next argument
        // is consumed as a value.
        for (var i = 3; i < args.Length; i++)
        {
            var token = args[i];
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return StatusCommandParseResult.Failure($"Unexpected argument '{token}'.", showUsage: true);
            }

            string optionKey;
            string? optionValue = null;

            // Tokens already start with --, so any '=' is at index 2 or later and the split is at
            // the first one: --parameter=region=eu yields key --parameter and value region=eu.
            var equalsIndex = token.IndexOf('=');
            if (equalsIndex > 1)
            {
                optionKey = token[..equalsIndex];
                optionValue = token[(equalsIndex + 1)..];
            }
            else
            {
                optionKey = token;
                // The next argument is taken as the value unless it starts with --, so values
                // beginning with -- need the = form. A missing value stays null and the option's
                // check fails.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    optionValue = args[++i];
                }
            }

            switch (optionKey)
            {
                case "--workspace-id":
                    // A later --workspace-id overwrites an earlier one; text that is not a GUID
                    // fails.
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out var workspaceGuid))
                    {
                        return StatusCommandParseResult.Failure("--workspace-id requires a valid GUID value.", showUsage: true);
                    }

                    workspaceId = workspaceGuid;
                    break;
                case "--actor-id":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StatusCommandParseResult.Failure("--actor-id requires a value.", showUsage: true);
                    }

                    actorId = optionValue.Trim();
                    break;
                case "--actor-role":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StatusCommandParseResult.Failure("--actor-role requires a value.", showUsage: true);
                    }

                    // One occurrence may hold a comma list. Entries are trimmed and blanks
                    // dropped, so a value of ' , ' passes the check above yet adds nothing.
                    var roleValues = optionValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    foreach (var roleValue in roleValues)
                    {
                        // Duplicates are dropped ignoring case and the first spelling is kept:
                        // --actor-role Admin,viewer --actor-role admin leaves Admin and viewer.
                        if (!roles.Any(existing => existing.Equals(roleValue, StringComparison.OrdinalIgnoreCase)))
                        {
                            roles.Add(roleValue);
                        }
                    }
                    break;
                case "--surface":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StatusCommandParseResult.Failure("--surface requires a value.", showUsage: true);
                    }

                    surface = optionValue.Trim();
                    break;
                case "--intent":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StatusCommandParseResult.Failure("--intent requires a value.", showUsage: true);
                    }

                    intent = optionValue.Trim();
                    break;
                case "--parameter":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StatusCommandParseResult.Failure("--parameter requires a value in key=value form.", showUsage: true);
                    }

                    var trimmed = optionValue.Trim();
                    var separatorIndex = trimmed.IndexOf('=');
                    // The '=' needs text on both sides: region=eu passes, =eu and region= fail,
                    // and a=b=c passes because its first '=' is at index 1. The pair is stored as
                    // one string, with no key splitting or deduplication.
                    if (separatorIndex <= 0 || separatorIndex == trimmed.Length - 1)
                    {
                        return StatusCommandParseResult.Failure("--parameter requires a value in key=value form.", showUsage: true);
                    }

                    parameters.Add(trimmed);
                    break;
                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StatusCommandParseResult.Failure("--api-base-url requires a value.", showUsage: true);
                    }

                    apiBaseUrl = optionValue.Trim();
                    break;
                case "--access-token":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StatusCommandParseResult.Failure("--access-token requires a value.", showUsage: true);
                    }

                    accessToken = optionValue.Trim();
                    break;
                case "--output":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StatusCommandParseResult.Failure("--output requires a value (table or json).", showUsage: true);
                    }

                    // Any non-blank value is accepted here; this parser does not check that it
                    // names table or json.
                    outputFormat = optionValue.Trim();
                    break;
                default:
                    return StatusCommandParseResult.Failure($"Unrecognized option '{optionKey}'.", showUsage: true);
            }
        }

        // Empty lists collapse to null, so every unset option reads as null on the record.
        options = options with
        {
            WorkspaceId = workspaceId,
            ActorId = actorId,
            ActorRoles = roles.Count > 0 ? roles : null,
            Surface = surface,
            ExplicitIntentId = intent,
            Parameters = parameters.Count > 0 ? parameters : null,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            OutputFormat = outputFormat
        };

        return StatusCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        // The match is on the whole argument and ignores case, so -H counts but --help=true does
        // not.
        return args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsStatusQueryCommand(string[] args)
    {
        return args.Length >= 2
            && string.Equals(args[0], "status", StringComparison.OrdinalIgnoreCase)
            && string.Equals(args[1], "query", StringComparison.OrdinalIgnoreCase);
    }

    public static string GetUsage() => UsageText;
}
