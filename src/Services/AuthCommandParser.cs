/*
 * Turns the raw arguments of the auth command into an AuthCommandParseResult: either a success
 * carrying an AuthCliOptions, or a failure with a message and a flag asking for the usage text.
 * Parse first checks the leading words in order: auth, then the subcommand, then list for
 * profiles. It then walks the remaining tokens as --name value or --name=value pairs, staging them
 * in locals. Per-command requirements are applied only after that. Any problem ends parsing at
 * once, so each run reports at most one error.
 */
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses auth command arguments into an immutable option set.
/// </summary>
public sealed class AuthCommandParser
{
    private const string UsageText = """
Usage:
  welsato auth login --profile <name> --workspace-id <guid> --access-token <token> [options]
  welsato auth profiles list [options]
  welsato auth use --profile <name>
  welsato auth current [options]

Options:
  --profile <name>           Profile name (login, use).
  --workspace-id <guid>      Workspace identifier (login, current).
  --access-token <token>     Bearer token for the WelsaTo API (login, current).
  --api-base-url <uri>       WelsaTo API base URL (login, current).
  --actor-id <guid>          Actor identifier stored in the profile (login).
  --actor-role <value>       Actor role stored in the profile (repeatable, login).
  --set-default              Set the profile as default (login).
  --output <table|json>      Output format (profiles list, current).
  --help                     Display this message.
""";

    /// <summary>
    /// Returns on the first failure found, and the checks run in a fixed order. An unknown option
    /// is therefore reported before a missing required one, and a bad --output value before
    /// --output used with the wrong subcommand.
    /// </summary>
    public static AuthCommandParseResult Parse(string[] args)
    {
        // A null or empty array gives a failure result rather than an exception.
        if (args is null || args.Length == 0)
        {
            return AuthCommandParseResult.Failure("No command provided.", includeUsage: true);
        }

        if (!IsAuthCommand(args))
        {
            return AuthCommandParseResult.Failure("Unsupported command. Use 'welsato auth'.", includeUsage: true);
        }

        // Help wins over every later check. A --help or -h anywhere, even where an option value
        // was expected, yields a failure with no message and only the usage, so 'auth --help'
        // works without a subcommand.
        if (ContainsHelpFlag(args))
        {
            return AuthCommandParseResult.Failure(message: null, includeUsage: true);
        }

        if (args.Length < 2)
        {
            return AuthCommandParseResult.Failure(
                "An auth subcommand is required (login, profiles, use, current).",
                includeUsage: true);
        }

        var subcommand = args[1];

        AuthCommand command;
        // The subcommand is matched case-insensitively, so 'LOGIN' is accepted, whereas option
        // names below are matched exactly.
        switch (subcommand.ToLowerInvariant())
        {
            case "login":
                command = AuthCommand.Login;
                break;
            case "profiles":
                command = AuthCommand.Profiles;
                break;
            case "use":
                command = AuthCommand.Use;
                break;
            case "current":
                command = AuthCommand.Current;
                break;
            default:
                return AuthCommandParseResult.Failure(
                    $"Unsupported auth subcommand '{subcommand}'.",
                    includeUsage: true);
        }

        if (command == AuthCommand.Profiles)
        {
            // profiles needs a second word, and only 'list' in any case is accepted.
            if (args.Length < 3 || !string.Equals(args[2], "list", System.StringComparison.OrdinalIgnoreCase))
            {
                return AuthCommandParseResult.Failure(
                    "Use 'welsato auth profiles list'.",
                    includeUsage: true);
            }
        }

        // Created before the loop because --actor-role values are appended straight to its
        // ActorRoles collection. Every other option is held in the locals below and copied over
        // only after all checks pass.
        var options = new AuthCliOptions { Command = command };

        System.Guid? workspaceId = null;
        string? accessToken = null;
        string? apiBaseUrl = null;
        string? actorId = null;
        string? profileName = null;
        string? outputFormat = null;
        bool setDefault = false;

        // Skips 'auth' and the subcommand, plus 'list' for profiles; for 'auth profiles list
        // --output json' the loop starts at index 3 with '--output'.
        var startIndex = command == AuthCommand.Profiles ? 3 : 2;

        for (var i = startIndex; i < args.Length; i++)
        {
            var token = args[i];

            // Stray positional words are errors, because a value is only consumed directly after
            // an option name.
            if (!token.StartsWith("--", System.StringComparison.Ordinal))
            {
                return AuthCommandParseResult.Failure($"Unexpected argument '{token}'.", includeUsage: true);
            }

            string? inlineValue = null;
            int separatorIndex = token.IndexOf('=');
            string optionName;

            // For '--profile=dev' the '=' sits at index 9, giving name '--profile' and value
            // 'dev'; '--profile=' yields an empty value that the checks below reject.
            if (separatorIndex > 1)
            {
                optionName = token[..separatorIndex];
                inlineValue = token[(separatorIndex + 1)..];
            }
            else
            {
                optionName = token;

                // Without '=', the next token becomes the value only when it does not start with
                // '--', and ++i stops the loop revisiting it. A value that itself begins with '--'
                // must use the '=' form, and a missing value leaves inlineValue null.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", System.StringComparison.Ordinal))
                {
                    inlineValue = args[++i];
                }
            }

            // Names are compared case-sensitively. Repeating an option overwrites the earlier
            // value, except --actor-role, which accumulates. Only --set-default and --output are
            // checked against the subcommand; the rest are accepted for any subcommand.
            switch (optionName)
            {
                case "--profile":
                    if (string.IsNullOrWhiteSpace(inlineValue))
                    {
                        return AuthCommandParseResult.Failure("--profile requires a value.", includeUsage: true);
                    }

                    profileName = inlineValue.Trim();
                    break;

                case "--workspace-id":
                    // Blank values are rejected first, then Guid.TryParse accepts any of its
                    // standard GUID layouts.
                    if (string.IsNullOrWhiteSpace(inlineValue) || !System.Guid.TryParse(inlineValue, out var workspaceGuid))
                    {
                        return AuthCommandParseResult.Failure("--workspace-id requires a valid GUID value.", includeUsage: true);
                    }

                    workspaceId = workspaceGuid;
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(inlineValue))
                    {
                        return AuthCommandParseResult.Failure("--access-token requires a value.", includeUsage: true);
                    }

                    accessToken = inlineValue.Trim();
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(inlineValue))
                    {
                        return AuthCommandParseResult.Failure("--api-base-url requires a value.", includeUsage: true);
                    }

                    apiBaseUrl = inlineValue.Trim();
                    break;

                case "--actor-id":
                    if (string.IsNullOrWhiteSpace(inlineValue) || !System.Guid.TryParse(inlineValue, out var actorGuid))
                    {
                        return AuthCommandParseResult.Failure("--actor-id requires a valid GUID value.", includeUsage: true);
                    }

                    // Stored as text in the hyphenated D layout, so input given in braces or
                    // without hyphens ends up as one canonical string.
                    actorId = actorGuid.ToString("D");
                    break;

                case "--actor-role":
                    if (string.IsNullOrWhiteSpace(inlineValue))
                    {
                        return AuthCommandParseResult.Failure("--actor-role requires a value.", includeUsage: true);
                    }

                    options.ActorRoles.Add(inlineValue.Trim());
                    break;

                case "--set-default":
                    // Refused outside login right here, rather than in the per-command checks
                    // after the loop.
                    if (command != AuthCommand.Login)
                    {
                        return AuthCommandParseResult.Failure("--set-default is only supported for login.", includeUsage: true);
                    }

                    setDefault = true;
                    break;

                case "--output":
                    if (string.IsNullOrWhiteSpace(inlineValue))
                    {
                        return AuthCommandParseResult.Failure("--output requires a value (table or json).", includeUsage: true);
                    }

                    outputFormat = inlineValue.Trim();
                    break;

                default:
                    return AuthCommandParseResult.Failure($"Unrecognized option '{optionName}'.", includeUsage: true);
            }
        }

        // Required options are checked only after every token is read, so their position on the
        // command line does not matter. Profiles and Current have no required options and fall
        // through.
        switch (command)
        {
            case AuthCommand.Login:
                if (string.IsNullOrWhiteSpace(profileName))
                {
                    return AuthCommandParseResult.Failure("Missing required option '--profile'.", includeUsage: true);
                }

                if (!workspaceId.HasValue)
                {
                    return AuthCommandParseResult.Failure("Missing required option '--workspace-id'.", includeUsage: true);
                }

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    return AuthCommandParseResult.Failure("Missing required option '--access-token'.", includeUsage: true);
                }

                break;
            case AuthCommand.Use:
                if (string.IsNullOrWhiteSpace(profileName))
                {
                    return AuthCommandParseResult.Failure("Missing required option '--profile'.", includeUsage: true);
                }

                break;
        }

        // Format values match case-insensitively but are stored as typed, so 'JSON' stays 'JSON'.
        if (!string.IsNullOrWhiteSpace(outputFormat) && !IsOutputFormat(outputFormat))
        {
            return AuthCommandParseResult.Failure("Unsupported output format. Use 'table' or 'json'.", includeUsage: true);
        }

        // Only profiles list and current render selectable output, so --output with login or use
        // is refused even when its value is valid.
        var supportsOutputChoice = command == AuthCommand.Profiles || command == AuthCommand.Current;

        if (!supportsOutputChoice && !string.IsNullOrWhiteSpace(outputFormat))
        {
            return AuthCommandParseResult.Failure("--output is only supported for profiles list and current.", includeUsage: true);
        }

        // The options object leaves Parse only through Success, after every check has passed.
        options.ProfileName = profileName;
        options.WorkspaceId = workspaceId;
        options.AccessToken = accessToken;
        options.ApiBaseUrl = apiBaseUrl;
        options.ActorId = actorId;
        options.OutputFormat = outputFormat;
        options.SetDefault = setDefault;

        return AuthCommandParseResult.Success(options);
    }

    private static bool IsOutputFormat(string value)
    {
        return value.Equals("table", System.StringComparison.OrdinalIgnoreCase)
            || value.Equals("json", System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        // Matches whole tokens only, so '--help=x' does not trigger help.
        return args.Any(arg => string.Equals(arg, "--help", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "-h", System.StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsAuthCommand(string[] args)
    {
        return args.Length >= 1 && string.Equals(args[0], "auth", System.StringComparison.OrdinalIgnoreCase);
    }

    public static string GetUsage() => UsageText;
}
