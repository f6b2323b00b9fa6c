/*
 * Turns the raw argument array of the ensembles invoke command into an
 * EnsembleInvocationCliOptions value wrapped in a parse result, or into a failure that carries an
 * optional message and a request to show usage. Parse checks for an empty array first, then for a
 * help flag anywhere, then for the two-word command prefix. It then walks the remaining tokens as
 * --name value or --name=value pairs and finally enforces the two required options. Values are
 * only checked for presence, plus GUID syntax for the workspace id; the output format string is
 * not checked against table or json.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Provides command-line parsing for the ensemble invocation command.
/// </summary>
public sealed class EnsembleInvocationCommandParser
{
    private const string UsageText =
        """
        Usage:
          welsato ensembles invoke --workspace-id <guid> --request-file <path> [options]

        Options:
          --workspace-id <guid>       Workspace identifier that owns the ensemble run.
          --request-file <path>       Path to the JSON request payload describing the run.
          --api-base-url <uri>        WelsaTo API base URL.
          --access-token <token>      Bearer token for the WelsaTo API.
          --output <table|json>       Output format (defaults to table).
          --help                      Display this message.
        """;

    /// <summary>
    /// Parses command-line arguments for the ensemble invocation command.
    /// </summary>
    /// <param name="args">Raw command-line arguments.</param>
    /// <returns>Parsed command-line result.</returns>
    public static EnsembleInvocationCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return EnsembleInvocationCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // The scan covers every argument and runs before the command check, so "foo --help" shows
        // usage with no error message. Any argument equal to -h, even one given as an option
        // value, also ends here.
        if (ContainsHelpFlag(args))
        {
            return EnsembleInvocationCommandParseResult.Failure(errorMessage: null, showUsage: true);
        }

        if (!IsEnsembleInvokeCommand(args))
        {
            return EnsembleInvocationCommandParseResult.Failure(
                "Unsupported command. Use 'welsato ensembles invoke'.",
                showUsage: true);
        }

        Guid? workspaceId = null;
        string? requestFile = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? outputFormat = null;

        // Tokens 0 and 1 are the command words already matched by IsEnsembleInvokeCommand, so
        // option parsing starts at index 2.
        for (var index = 2; index < args.Length; index++)
        {
            var token = args[index];
            // Every remaining token must be an option name. A stray value fails here, for example
            // "extra" in "--output json extra" once json has been consumed as the value.
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return EnsembleInvocationCommandParseResult.Failure($"Unexpected argument '{token}'.", showUsage: true);
            }

            string optionName;
            string? optionValue = null;

            var equalsIndex = token.IndexOf('=');
            // The token starts with "--", so IndexOf can only return -1 or 2 and above, and this
            // test just means an equals sign is present. "--output=json" splits into "--output"
            // and "json", and "--output=" gives an empty value that the cases below reject.
            if (equalsIndex > 1)
            {
                optionName = token[..equalsIndex];
                optionValue = token[(equalsIndex + 1)..];
            }
            else
            {
                optionName = token;

                // Without '=', the next token is consumed as the value unless it is missing or
                // itself starts with "--". A value beginning with "--" therefore needs the
                // --name=value form. When nothing is consumed, the value stays null and every case
                // reports it as missing.
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    optionValue = args[++index];
                }
            }

            // Option names match case-sensitively here, unlike the help and command checks. A
            // repeated option overwrites the earlier value, so the last occurrence wins.
            switch (optionName)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out var parsedWorkspaceId))
                    {
                        return EnsembleInvocationCommandParseResult.Failure(
                            "--workspace-id requires a valid GUID value.",
                            showUsage: true);
                    }

                    workspaceId = parsedWorkspaceId;
                    break;

                case "--request-file":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return EnsembleInvocationCommandParseResult.Failure(
                            "--request-file requires a path value.",
                            showUsage: true);
                    }

                    requestFile = optionValue.Trim();
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return EnsembleInvocationCommandParseResult.Failure(
                            "--api-base-url requires a value.",
                            showUsage: true);
                    }

                    apiBaseUrl = optionValue.Trim();
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return EnsembleInvocationCommandParseResult.Failure(
                            "--access-token requires a value.",
                            showUsage: true);
                    }

                    accessToken = optionValue.Trim();
                    break;

                case "--output":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return EnsembleInvocationCommandParseResult.Failure(
                            "--output requires a value (table or json).",
                            showUsage: true);
                    }

                    // Only presence is checked: a value such as "xml" passes and is stored
                    // trimmed.
                    outputFormat = optionValue.Trim();
                    break;

                default:
                    return EnsembleInvocationCommandParseResult.Failure(
                        $"Unrecognized option '{optionName}'.",
                        showUsage: true);
            }
        }

        // Required options are checked after the loop so they may appear in any order. The base
        // URL, token and output stay null when they are absent.
        if (workspaceId is null)
        {
            return EnsembleInvocationCommandParseResult.Failure(
                "Missing required option '--workspace-id'.",
                showUsage: true);
        }

        if (string.IsNullOrWhiteSpace(requestFile))
        {
            return EnsembleInvocationCommandParseResult.Failure(
                "Missing required option '--request-file'.",
                showUsage: true);
        }

        // OutputFormat is passed on as the raw trimmed string and is not converted to an enum
        // here.
        var options = new EnsembleInvocationCliOptions
        {
            WorkspaceId = workspaceId,
            RequestFile = requestFile,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
        };

        return EnsembleInvocationCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args)
        => args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both words compare case-insensitively. For "ensembles invoke" with nothing after it, Parse
    /// gets past this check and then fails on the missing --workspace-id.
    /// </summary>
    private static bool IsEnsembleInvokeCommand(string[] args)
        => args.Length >= 2
           && string.Equals(args[0], "ensembles", StringComparison.OrdinalIgnoreCase)
           && string.Equals(args[1], "invoke", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets usage text for the ensemble invocation command.
    /// </summary>
    public static string GetUsage() => UsageText;
}
