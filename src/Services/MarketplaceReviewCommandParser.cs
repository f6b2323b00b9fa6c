/*
 * Turns the raw argument array into MarketplaceReviewCliOptions or a usage failure, without
 * reading configuration or calling the API. The first two arguments must be marketplace and
 * reviews and the third names the subcommand. Everything after that is read as "--name value" or
 * "--name=value" pairs. Parsing stops at the first problem found, and options are filled in only
 * after every argument has passed, so a failure result is built without options. Values are
 * checked here only for presence and GUID shape; status names and output formats are checked later
 * by the command handler.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses marketplace review commands into strongly typed command options.
/// </summary>
public sealed class MarketplaceReviewCommandParser
{
    private const string UsageText = @"Usage:
  welsato marketplace reviews list [options]
  welsato marketplace reviews get --review-id <guid> [options]
  welsato marketplace reviews approve --review-id <guid> [options]
  welsato marketplace reviews request-changes --review-id <guid> [options]
  welsato marketplace reviews reject --review-id <guid> [options]

Options:
  --workspace-id <guid>         Workspace identifier used for token generation.
  --api-base-url <uri>          WelsaTo API base URL.
  --access-token <token>        Bearer token for the WelsaTo API.
  --output <json|table>         Output format (default table).
  --status <value>              Review status filter (list only).
  --notes <text>                Reviewer notes (approve/request-changes/reject).
  --review-id <guid>            Review identifier (required for get/approve/request-changes/reject).
  --help                        Display this message.";

    public static MarketplaceReviewCommandParseResult Parse(string[] args)
    {
        if (args == null || args.Length == 0)
        {
            return MarketplaceReviewCommandParseResult.Failure("No command provided.", isUsageError: true);
        }

        if (!IsMarketplaceCommand(args))
        {
            return MarketplaceReviewCommandParseResult.Failure("Unsupported command. Use 'welsato marketplace reviews'.", isUsageError: true);
        }

        // Help is checked across all arguments before the subcommand, so "marketplace reviews
        // --help" and a trailing -h both give a usage failure with no message; so does -h given as
        // an option value, as in --notes -h.
        if (ContainsHelpFlag(args))
        {
            return MarketplaceReviewCommandParseResult.Failure(null, isUsageError: true);
        }

        if (args.Length < 3)
        {
            return MarketplaceReviewCommandParseResult.Failure("A marketplace reviews subcommand is required (list, get, approve, request-changes, reject).", isUsageError: true);
        }

        string subCommand = args[2];
        MarketplaceReviewCommand command;
        // Subcommand matching ignores case, so APPROVE works, but option names below are matched
        // exactly, so --Review-Id is an unknown option.
        switch (subCommand.ToLowerInvariant())
        {
            case "list":
                command = MarketplaceReviewCommand.List;
                break;
            case "get":
                command = MarketplaceReviewCommand.Get;
                break;
            case "approve":
                command = MarketplaceReviewCommand.Approve;
                break;
            case "request-changes":
                command = MarketplaceReviewCommand.RequestChanges;
                break;
            case "reject":
                command = MarketplaceReviewCommand.Reject;
                break;
            default:
                return MarketplaceReviewCommandParseResult.Failure($"Unsupported marketplace reviews subcommand '{subCommand}'.", isUsageError: true);
        }

        var options = new MarketplaceReviewCliOptions { Command = command };

        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? outputFormat = null;
        string? status = null;
        Guid? reviewId = null;
        string? notes = null;

        // Options start at index 3, after marketplace, reviews and the subcommand; a repeated
        // option overwrites its earlier value.
        for (int i = 3; i < args.Length; i++)
        {
            string raw = args[i];
            if (!raw.StartsWith("--", StringComparison.Ordinal))
            {
                return MarketplaceReviewCommandParseResult.Failure($"Unexpected argument '{raw}'.", isUsageError: true);
            }

            string name;
            string? value = null;

            int equalsIndex = raw.IndexOf('=');
            // Because raw starts with "--", an equals sign can't sit at index 0 or 1, so this
            // branch takes every --name=value form. Splitting at the first '=' keeps later ones in
            // the value: --notes=a=b gives notes "a=b", and --notes= gives an empty value that
            // fails its check below.
            if (equalsIndex > 1)
            {
                name = raw[..equalsIndex];
                value = raw[(equalsIndex + 1)..];
            }
            else
            {
                name = raw;
                // The next argument is taken as the value unless it begins with "--", so a value
                // starting with "--" must use the = form; a flag at the end of the list gets a
                // null value.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    // The pre-increment consumes the value, so the loop does not read it again as
                    // the next option.
                    value = args[++i];
                }
            }

            switch (name)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out Guid workspaceGuid))
                    {
                        return MarketplaceReviewCommandParseResult.Failure("--workspace-id requires a valid GUID value.", isUsageError: true);
                    }

                    workspaceId = workspaceGuid;
                    break;
                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return MarketplaceReviewCommandParseResult.Failure("--api-base-url requires a value.", isUsageError: true);
                    }

                    apiBaseUrl = value.Trim();
                    break;
                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return MarketplaceReviewCommandParseResult.Failure("--access-token requires a value.", isUsageError: true);
                    }

                    accessToken = value.Trim();
                    break;
                case "--output":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return MarketplaceReviewCommandParseResult.Failure("--output requires a value (json or table).", isUsageError: true);
                    }

                    outputFormat = value.Trim();
                    break;
                case "--status":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return MarketplaceReviewCommandParseResult.Failure("--status requires a value.", isUsageError: true);
                    }

                    status = value.Trim();
                    break;
                case "--review-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out Guid reviewGuid))
                    {
                        return MarketplaceReviewCommandParseResult.Failure("--review-id requires a valid GUID value.", isUsageError: true);
                    }

                    reviewId = reviewGuid;
                    break;
                case "--notes":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return MarketplaceReviewCommandParseResult.Failure("--notes requires a value when provided.", isUsageError: true);
                    }

                    notes = value.Trim();
                    break;
                default:
                    return MarketplaceReviewCommandParseResult.Failure($"Unknown option '{name}'.", isUsageError: true);
            }
        }

        // Checked after the loop so the id may appear anywhere among the options; --status and
        // --notes are accepted with any subcommand, and the handler drops them where they don't
        // apply.
        if (command is MarketplaceReviewCommand.Get or MarketplaceReviewCommand.Approve or MarketplaceReviewCommand.RequestChanges or MarketplaceReviewCommand.Reject)
        {
            if (!reviewId.HasValue)
            {
                return MarketplaceReviewCommandParseResult.Failure("--review-id is required for this command.", isUsageError: true);
            }
        }

        // Values are copied into options only once every check has passed.
        options.WorkspaceId = workspaceId;
        options.ApiBaseUrl = apiBaseUrl;
        options.AccessToken = accessToken;
        options.OutputFormat = outputFormat;
        options.Status = status;
        options.ReviewId = reviewId;
        options.Notes = notes;

        return MarketplaceReviewCommandParseResult.Success(options);
    }

    public static string GetUsage() => UsageText;

    /// <summary>
    /// Both names compare case-insensitively; fewer than two arguments never match.
    /// </summary>
    private static bool IsMarketplaceCommand(string[] args)
    {
        if (args.Length < 2)
        {
            return false;
        }

        return string.Equals(args[0], "marketplace", StringComparison.OrdinalIgnoreCase)
            && string.Equals(args[1], "reviews", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsHelpFlag(string[] args) => args.Any(arg =>
        string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
}
