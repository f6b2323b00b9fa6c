/*
 * Turns a raw argument array of the form templates lifecycle <subcommand> [--option value ...]
 * into TemplateLifecycleCliOptions, or into a failure result with a message and a request to show
 * usage. Parse checks the two command words, then looks for a help flag, then reads the
 * subcommand. It then walks the remaining tokens, accepting both --name value and --name=value,
 * and checks each value as it goes. After the loop it applies the requirements for each command
 * and copies the collected values into the options record. No configuration is read here, so
 * workspace, base address and token stay null when omitted and the handler resolves them later.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses CLI arguments for template lifecycle commands.
/// </summary>
public sealed class TemplateLifecycleCommandParser
{
    /// <summary>
    /// Lists the option names that the switch in Parse accepts. The -h alias is also honoured but
    /// is not listed.
    /// </summary>
    private const string UsageText = "Usage:\n" +
        "  welsato templates lifecycle show --template <name> [options]\n" +
        "  welsato templates lifecycle approve --template <name> --promotion-id <guid> --reviewer <id> [options]\n" +
        "  welsato templates lifecycle reject --template <name> --promotion-id <guid> --reviewer <id> --notes <text> [options]\n\n" +
        "Options:\n" +
        "  --workspace-id <guid>       Workspace identifier.\n" +
        "  --api-base-url <uri>        WelsaTo API base URL.\n" +
        "  --access-token <token>      Bearer token for the WelsaTo API.\n" +
        "  --output <json|table>       Output format (defaults to table).\n" +
        "  --promotion-id <guid>       Promotion identifier (approve/reject).\n" +
        "  --reviewer <id>             Reviewer identifier (approve/reject).\n" +
        "  --notes <text>              Decision notes (required for reject).\n" +
        "  --template <name>           Template name.\n" +
        "  --help                      Display this message.";

    public static TemplateLifecycleCommandParseResult Parse(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            // Every failure result asks for usage to be shown.
            return TemplateLifecycleCommandParseResult.Failure("No command provided.", displayUsage: true);
        }

        // The command-word check runs before the help check. An array such as ["--help"], or
        // "templates lifecycle" with no subcommand, fails here with the unsupported-command
        // message and never reaches the help branch.
        if (!IsTemplatesLifecycleCommand(args))
        {
            return TemplateLifecycleCommandParseResult.Failure("Unsupported command. Use 'welsato templates lifecycle'.", displayUsage: true);
        }

        // Every argument is checked for a help flag, not only those in option position. A value
        // such as "--notes -h" therefore shows usage instead of being parsed. Help is returned as
        // a failure with a null message.
        if (ContainsHelpFlag(args))
        {
            return TemplateLifecycleCommandParseResult.Failure(null, displayUsage: true);
        }

        // This checks that a subcommand token exists before it is read at index 2.
        if (args.Length < 3)
        {
            return TemplateLifecycleCommandParseResult.Failure("A lifecycle subcommand is required (show, approve, or reject).", displayUsage: true);
        }

        var subcommandToken = args[2];
        TemplateLifecycleCommand command;
        // Subcommands match case-insensitively, so "APPROVE" selects Approve.
        switch (subcommandToken.ToLowerInvariant())
        {
            case "show":
                command = TemplateLifecycleCommand.Show;
                break;
            case "approve":
                command = TemplateLifecycleCommand.Approve;
                break;
            case "reject":
                command = TemplateLifecycleCommand.Reject;
                break;
            default:
                return TemplateLifecycleCommandParseResult.Failure($"Unsupported subcommand '{subcommandToken}'.", displayUsage: true);
        }

        var options = new TemplateLifecycleCliOptions
        {
            Command = command
        };

        // Values collect in locals while the loop runs. A repeated option overwrites the earlier
        // one, so the last occurrence wins.
        string? templateName = null;
        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        TemplateLifecycleOutputFormat? outputFormat = null;
        Guid? promotionId = null;
        string? reviewer = null;
        string? notes = null;

        // Parsing starts at index 3, after "templates", "lifecycle" and the subcommand.
        for (var i = 3; i < args.Length; i++)
        {
            var token = args[i];
            // Every token after the subcommand must be an option or a value that an option
            // consumes. A stray positional word fails here.
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return TemplateLifecycleCommandParseResult.Failure($"Unexpected argument '{token}'.", displayUsage: true);
            }

            string optionName;
            string? optionValue = null;

            var equalsIndex = token.IndexOf('=');
            // For "--output=json" the '=' is at index 8, which gives the name "--output" and the
            // value "json". A token like "--notes=" gives an empty value, which that option's own
            // check rejects.
            if (equalsIndex > 1)
            {
                optionName = token[..equalsIndex];
                optionValue = token[(equalsIndex + 1)..];
            }
            else
            {
                optionName = token;
                // Without '=', the next argument becomes the value only if it does not start with
                // "--". A value that itself begins with "--" must use the = form. When the next
                // token is another option or the list ends, the value stays null and the option's
                // check fails.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    optionValue = args[++i];
                }
            }

            // Option names match case-sensitively, unlike the subcommand, so "--Template" is
            // reported as unrecognized.
            switch (optionName)
            {
                case "--template":
                {
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return TemplateLifecycleCommandParseResult.Failure("--template requires a value.", displayUsage: true);
                    }
                    templateName = optionValue.Trim();
                    break;
                }
                case "--workspace-id":
                {
                    // The GUID is checked here, so a malformed id fails during parsing with its
                    // own message rather than later as a missing one.
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out var id))
                    {
                        return TemplateLifecycleCommandParseResult.Failure("--workspace-id requires a valid GUID value.", displayUsage: true);
                    }
                    workspaceId = id;
                    break;
                }
                case "--api-base-url":
                {
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return TemplateLifecycleCommandParseResult.Failure("--api-base-url requires a value.", displayUsage: true);
                    }
                    apiBaseUrl = optionValue.Trim();
                    break;
                }
                case "--access-token":
                {
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return TemplateLifecycleCommandParseResult.Failure("--access-token requires a value.", displayUsage: true);
                    }
                    accessToken = optionValue.Trim();
                    break;
                }
                case "--output":
                {
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return TemplateLifecycleCommandParseResult.Failure("--output requires a value (json or table).", displayUsage: true);
                    }
                    // The value is trimmed and lowercased before matching, so " JSON " is
                    // accepted. The error message echoes the raw value.
                    switch (optionValue.Trim().ToLowerInvariant())
                    {
                        case "json":
                            outputFormat = TemplateLifecycleOutputFormat.Json;
                            break;
                        case "table":
                            outputFormat = TemplateLifecycleOutputFormat.Table;
                            break;
                        default:
                            return TemplateLifecycleCommandParseResult.Failure($"Unsupported output format '{optionValue}'.", displayUsage: true);
                    }
                    break;
                }
                case "--promotion-id":
                {
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out var id))
                    {
                        return TemplateLifecycleCommandParseResult.Failure("--promotion-id requires a valid GUID value.", displayUsage: true);
                    }
                    promotionId = id;
                    break;
                }
                case "--reviewer":
                {
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return TemplateLifecycleCommandParseResult.Failure("--reviewer requires a value.", displayUsage: true);
                    }
                    reviewer = optionValue.Trim();
                    break;
                }
                case "--notes":
                {
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return TemplateLifecycleCommandParseResult.Failure("--notes requires a value.", displayUsage: true);
                    }
                    notes = optionValue.Trim();
                    break;
                }
                default:
                    return TemplateLifecycleCommandParseResult.Failure($"Unrecognized option '{optionName}'.", displayUsage: true);
            }
        }

        // The requirement checks run only after the loop, so an error in any option is reported
        // before a missing required option.
        if (string.IsNullOrWhiteSpace(templateName))
        {
            return TemplateLifecycleCommandParseResult.Failure("--template is required.", displayUsage: true);
        }

        // These rules match the ones ResolveOptions in the handler enforces again on the options
        // it receives.
        if ((command == TemplateLifecycleCommand.Approve || command == TemplateLifecycleCommand.Reject)
            && !promotionId.HasValue)
        {
            return TemplateLifecycleCommandParseResult.Failure("--promotion-id is required for approve or reject commands.", displayUsage: true);
        }

        if ((command == TemplateLifecycleCommand.Approve || command == TemplateLifecycleCommand.Reject)
            && string.IsNullOrWhiteSpace(reviewer))
        {
            return TemplateLifecycleCommandParseResult.Failure("--reviewer is required for approve or reject commands.", displayUsage: true);
        }

        if (command == TemplateLifecycleCommand.Reject && string.IsNullOrWhiteSpace(notes))
        {
            return TemplateLifecycleCommandParseResult.Failure("--notes is required when rejecting a promotion.", displayUsage: true);
        }

        // Options not supplied stay null, which leaves the workspace id, base address, token and
        // output format to the handler's configuration lookup and defaults.
        options = options with
        {
            TemplateName = templateName ?? string.Empty,
            WorkspaceId = workspaceId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            PromotionId = promotionId,
            Reviewer = reviewer,
            Notes = notes
        };

        return TemplateLifecycleCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        // Both forms match case-insensitively, so "--HELP" and "-H" also count.
        return args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsTemplatesLifecycleCommand(string[] args)
    {
        // Fewer than three arguments always fails, even when the first two words are correct.
        return args.Length >= 3 &&
               string.Equals(args[0], "templates", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(args[1], "lifecycle", StringComparison.OrdinalIgnoreCase);
    }

    public static string GetUsage() => UsageText;
}
