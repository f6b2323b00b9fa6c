/*
 * Turns a command-line argument array into ReviewerCoachingCliOptions for the export subcommand.
 * Parse checks the first word and handles help, then selects the subcommand. It then walks the
 * remaining tokens left to right, and each option takes the following token as its value through
 * TryReadValue, which advances the shared loop index. Every problem returns a failure result
 * instead of throwing. Values are checked only for shape (GUID, enum, integer), while ranges and
 * fallbacks are applied later by ReviewerCoachingCommandHandler. A repeated option overwrites the
 * earlier value.
 */
namespace WelsaTo.Cli.Services;

using System;
using WelsaTo.Cli.Models;
using System.Globalization;

/// <summary>
/// Parses "reviewer-coaching &lt;subcommand&gt; [options]"; every failure except a non-matching
/// first word asks for usage to be shown.
/// </summary>
public sealed class ReviewerCoachingCommandParser
{
    /// <summary>
    /// The ranges and defaults listed here match the bounds and Default constants in
    /// ReviewerCoachingCommandHandler. Change both places together.
    /// </summary>
    private const string Usage = """
Usage:
  welsato reviewer-coaching export [options]

Options:
  --workspace-id <guid>               Workspace identifier. Defaults to WELSATO__WORKSPACE__ID.
  --api-base-url <uri>                WelsaTo API base URL. Defaults to WELSATO__API__BASE_URL.
  --access-token <token>              Access token. Defaults to WELSATO__ACCESS__TOKEN or generated workspace token.
  --output-file <path>                Optional file path to write the CSV export. Defaults to console output.
  --output-format <text|json>         Optional output format. Defaults to text.
  --lookback-days <int>               Lookback window in days (1-365). Defaults to 30.
  --minimum-reviews <int>             Minimum reviews per reviewer (1-1000). Defaults to 1.
  --comment-word-threshold <int>      Average comment word threshold (1-2000). Defaults to 10.
  --response-time-threshold-seconds <int> Response time threshold in seconds (1-86400). Defaults to 10.
  -h | --help                         Show this help text.
""";

    public static ReviewerCoachingCommandParseResult Parse(string[] args)
    {
        // This check runs before anything reads args[0].
        if (args.Length == 0)
        {
            return ReviewerCoachingCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // A different first word is reported without usage so the caller can try another command
        // parser.
        if (!IsReviewerCoachingCommand(args))
        {
            return ReviewerCoachingCommandParseResult.Failure("Not a reviewer-coaching command.", showUsage: false);
        }

        // Help is recognised only as the second token with nothing after it. "reviewer-coaching
        // -h" returns a failure with a null message and usage, but "reviewer-coaching export -h"
        // reaches the default case and reports "Unrecognized option '-h'."
        if (IsTopLevelHelpRequest(args))
        {
            return ReviewerCoachingCommandParseResult.Failure(null, showUsage: true);
        }

        if (args.Length < 2)
        {
            return ReviewerCoachingCommandParseResult.Failure("Missing reviewer-coaching subcommand.", showUsage: true);
        }

        // The subcommand is matched case-insensitively, and only "export" is known.
        ReviewerCoachingCommand? command = args[1].ToLowerInvariant() switch
        {
            "export" => ReviewerCoachingCommand.Export,
            _ => null
        };

        if (command == null)
        {
            return ReviewerCoachingCommandParseResult.Failure("Unsupported reviewer-coaching command.", showUsage: true);
        }

        // The options record is rebuilt with `with` for each option read. Fields never supplied
        // keep their initial values, which lets the handler tell "not given" from "given" for
        // nullable fields such as WorkspaceId.
        var options = new ReviewerCoachingCliOptions
        {
            Command = command.Value
        };

        // Starting at 2 skips the command and subcommand. TryReadValue and TryReadInt move i onto
        // the consumed value, so the loop's i++ lands on the next option name.
        for (int i = 2; i < args.Length; i++)
        {
            var token = args[i];
            // Option names are matched case-insensitively, but their values are kept exactly as
            // typed.
            switch (token.ToLower(CultureInfo.InvariantCulture))
            {
                case "--workspace-id":
                    if (!TryReadValue(args, ref i, out var workspaceRaw))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--workspace-id requires a value.", showUsage: true);
                    }

                    if (!Guid.TryParse(workspaceRaw, out var workspaceId))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("Invalid workspace id. Provide a GUID.", showUsage: true);
                    }

                    options = options with { WorkspaceId = workspaceId };
                    break;

                // Both spellings set the same field, and the error message names the first.
                case "--api-base-url":
                case "--api-base-uri":
                    if (!TryReadValue(args, ref i, out var apiBaseUrl))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--api-base-url requires a value.", showUsage: true);
                    }

                    options = options with { ApiBaseUrl = apiBaseUrl };
                    break;

                case "--access-token":
                    if (!TryReadValue(args, ref i, out var accessToken))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--access-token requires a value.", showUsage: true);
                    }

                    options = options with { AccessToken = accessToken };
                    break;

                case "--output-file":
                    if (!TryReadValue(args, ref i, out var outputFile))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--output-file requires a value.", showUsage: true);
                    }

                    options = options with { OutputFile = outputFile };
                    break;

                case "--output-format":
                    if (!TryReadValue(args, ref i, out var outputFormatRaw))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--output-format requires a value.", showUsage: true);
                    }

                    // ignoreCase lets "JSON" or "Text" through. Enum.TryParse also accepts numeric
                    // text.
                    if (!Enum.TryParse<ReviewerCoachingOutputFormat>(outputFormatRaw, ignoreCase: true, out var outputFormat))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--output-format must be either text or json.", showUsage: true);
                    }

                    options = options with { OutputFormat = outputFormat };
                    break;

                // Only the integer shape is checked here. "--lookback-days 0" parses successfully
                // and is rejected later by the handler's range check.
                case "--lookback-days":
                    if (!TryReadInt(args, ref i, out var lookbackDays))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--lookback-days requires an integer value.", showUsage: true);
                    }

                    options = options with { LookbackDays = lookbackDays };
                    break;

                case "--minimum-reviews":
                    if (!TryReadInt(args, ref i, out var minimumReviews))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--minimum-reviews requires an integer value.", showUsage: true);
                    }

                    options = options with { MinimumReviews = minimumReviews };
                    break;

                case "--comment-word-threshold":
                    if (!TryReadInt(args, ref i, out var commentWordThreshold))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--comment-word-threshold requires an integer value.", showUsage: true);
                    }

                    options = options with { CommentWordThreshold = commentWordThreshold };
                    break;

                case "--response-time-threshold-seconds":
                    if (!TryReadInt(args, ref i, out var responseTimeThresholdSeconds))
                    {
                        return ReviewerCoachingCommandParseResult.Failure("--response-time-threshold-seconds requires an integer value.", showUsage: true);
                    }

                    options = options with { ResponseTimeThresholdSeconds = responseTimeThresholdSeconds };
                    break;

                // Any unexpected token, including a stray positional value, ends parsing with
                // usage.
                default:
                    return ReviewerCoachingCommandParseResult.Failure($"Unrecognized option '{token}'.", showUsage: true);
            }
        }

        return ReviewerCoachingCommandParseResult.Success(options);
    }

    public static string GetUsage() => Usage;

    private static bool IsReviewerCoachingCommand(string[] args)
    {
        if (args.Length == 0)
        {
            return false;
        }

        return string.Equals(args[0], "reviewer-coaching", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTopLevelHelpRequest(string[] args)
    {
        return args.Length == 2 && (string.Equals(args[1], "--help", StringComparison.OrdinalIgnoreCase)
            || string.Equals(args[1], "-h", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A following token that looks like an option is refused as a value. So "--access-token
    /// --output-file x" reports a missing token instead of using "--output-file" as the token. The
    /// index advances only on success.
    /// </summary>
    private static bool TryReadValue(string[] args, ref int index, out string? value)
    {
        if (index + 1 >= args.Length || IsOptionToken(args[index + 1]))
        {
            value = null;
            return false;
        }

        value = args[index + 1];
        index += 1;
        return true;
    }

    /// <summary>
    /// Only a "--" prefix or "-h" counts as an option. A single-dash value such as "-5" is
    /// accepted, so "--lookback-days -5" reads -5, and the handler's range check rejects it later.
    /// </summary>
    private static bool IsOptionToken(string token)
    {
        return token.StartsWith("--", StringComparison.Ordinal)
            || string.Equals(token, "-h", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, parsed in the
    /// invariant culture. If a value is consumed but is not an integer, the index has still
    /// advanced, but the caller returns a failure at once.
    /// </summary>
    private static bool TryReadInt(string[] args, ref int index, out int value)
    {
        if (TryReadValue(args, ref index, out var raw) && !string.IsNullOrWhiteSpace(raw))
        {
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        value = 0;
        return false;
    }
}
