/*
 * Turns the argument array of the feedback submit command into a FeedbackCliOptions value wrapped
 * in a parse result, or into a failure with an optional message and a usage flag. Parse first
 * handles an empty array, a bare "feedback --help", the two-word command prefix and a help flag.
 * It then walks the remaining tokens as --name value or --name=value pairs. It checks value syntax
 * only for GUIDs and the helpful flag and enforces no required option; the command handler fills
 * task, agent and workspace from configuration or reports them missing. TryParseBoolean supplies
 * the lenient yes/no spellings for --helpful.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Provides command-line parsing utilities for the WelsaTo feedback CLI.
/// </summary>
public sealed class FeedbackCommandParser
{
    private const string UsageText =
        """
        Usage:
          welsato feedback submit --task-id <guid> --agent <name> [options]

        Options:
          --workspace-id <guid>       Workspace identifier.
          --task-id <guid>            Task identifier associated with the feedback.
          --agent <name>              Agent name tied to the feedback entry.
          --execution-type <value>    Execution type (defaults to Unknown).
          --helpful <true|false>      Indicates whether the output was helpful.
          --comment <text>            Optional feedback comment.
          --suggested-agent <name>    Optional agent recommendation.
          --category <value>          Optional feedback category.
          --prompt-id <value>         Optional prompt identifier.
          --prompt-version <value>    Optional prompt version.
          --feature <value>           Optional feature tag.
          --api-base-url <uri>        WelsaTo API base URL.
          --access-token <token>      Bearer token for the WelsaTo API.
          --help                      Display this message.
        """;

    /// <summary>
    /// Parses command-line arguments for the feedback CLI command.
    /// </summary>
    /// <param name="args">Raw command-line arguments.</param>
    /// <returns>Parsed command-line result.</returns>
    public static FeedbackCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return FeedbackCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // The two-argument "feedback --help" form is checked before the command test, which would
        // otherwise reject it as unsupported.
        if (IsFeedbackHelpCommand(args))
        {
            return FeedbackCommandParseResult.Failure(errorMessage: null, showUsage: true);
        }

        if (!IsFeedbackSubmitCommand(args))
        {
            return FeedbackCommandParseResult.Failure("Unsupported command. Use 'welsato feedback submit'.", showUsage: true);
        }

        // Unlike the ensemble parser, this help scan runs only after the command is recognised. So
        // "foo --help" reports an unsupported command, while "feedback submit --help" shows usage.
        // Any argument equal to -h, including one meant as a value, also triggers usage here.
        if (ContainsHelpFlag(args))
        {
            return FeedbackCommandParseResult.Failure(errorMessage: null, showUsage: true);
        }

        Guid? workspaceId = null;
        Guid? taskId = null;
        string? agentName = null;
        string? executionType = null;
        bool? isHelpful = null;
        string? comment = null;
        string? suggestedAgent = null;
        string? category = null;
        string? promptId = null;
        string? promptVersion = null;
        string? feature = null;
        string? apiBaseUrl = null;
        string? accessToken = null;

        // Index 2 skips the feedback and submit words already matched.
        for (var index = 2; index < args.Length; index++)
        {
            var token = args[index];
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return FeedbackCommandParseResult.Failure($"Unexpected argument '{token}'.", showUsage: true);
            }

            string optionName;
            string? optionValue = null;

            var equalsIndex = token.IndexOf('=');
            // The token starts with "--", so any '=' sits at index 2 or later. "--agent=planner"
            // splits into name and value, and "--comment=" gives an empty string.
            if (equalsIndex > 1)
            {
                optionName = token[..equalsIndex];
                optionValue = token[(equalsIndex + 1)..];
            }
            else
            {
                optionName = token;

                // Otherwise the following token becomes the value unless it is absent or starts
                // with "--". In "--comment --agent x" the comment value stays null and its case
                // rejects it. Values starting with "--" need the = form.
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    optionValue = args[++index];
                }
            }

            // Names compare case-sensitively, and a repeated option overwrites the earlier one.
            switch (optionName)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out var parsedWorkspaceId))
                    {
                        return FeedbackCommandParseResult.Failure(
                            "--workspace-id requires a valid GUID value.",
                            showUsage: true);
                    }

                    workspaceId = parsedWorkspaceId;
                    break;

                case "--task-id":
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out var parsedTaskId))
                    {
                        return FeedbackCommandParseResult.Failure(
                            "--task-id requires a valid GUID value.",
                            showUsage: true);
                    }

                    taskId = parsedTaskId;
                    break;

                case "--agent":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return FeedbackCommandParseResult.Failure(
                            "--agent requires a value.",
                            showUsage: true);
                    }

                    agentName = optionValue.Trim();
                        break;

                case "--execution-type":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return FeedbackCommandParseResult.Failure(
                            "--execution-type requires a value.",
                            showUsage: true);
                    }

                    executionType = optionValue.Trim();
                    break;

                case "--helpful":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return FeedbackCommandParseResult.Failure(
                            "--helpful requires a value.",
                            showUsage: true);
                    }

                    // Blank text was rejected just above, so TryParseBoolean only sees text with
                    // content. It accepts true/yes/1/t/y and false/no/0/f/n in any case.
                    if (!TryParseBoolean(optionValue, out var helpfulFlag))
                    {
                        return FeedbackCommandParseResult.Failure(
                            "--helpful must be true or false.",
                            showUsage: true);
                    }

                    isHelpful = helpfulFlag;
                    break;

                case "--comment":
                    // The free-text options reject only a missing value: "--comment=" stores an
                    // empty string, and values are kept untrimmed. The handler's
                    // ResolveOptionalString later treats empty or blank text as absent, falls back
                    // to configuration, and trims the rest.
                    if (optionValue is null)
                    {
                        return FeedbackCommandParseResult.Failure("--comment requires a value.", showUsage: true);
                    }

                    comment = optionValue;
                    break;

                case "--suggested-agent":
                    if (optionValue is null)
                    {
                        return FeedbackCommandParseResult.Failure("--suggested-agent requires a value.", showUsage: true);
                    }

                    suggestedAgent = optionValue;
                    break;

                case "--category":
                    if (optionValue is null)
                    {
                        return FeedbackCommandParseResult.Failure("--category requires a value.", showUsage: true);
                    }

                    category = optionValue;
                    break;

                case "--prompt-id":
                    if (optionValue is null)
                    {
                        return FeedbackCommandParseResult.Failure("--prompt-id requires a value.", showUsage: true);
                    }

                    promptId = optionValue;
                    break;

                case "--prompt-version":
                    if (optionValue is null)
                    {
                        return FeedbackCommandParseResult.Failure("--prompt-version requires a value.", showUsage: true);
                    }

                    promptVersion = optionValue;
                    break;

                case "--feature":
                    if (optionValue is null)
                    {
                        return FeedbackCommandParseResult.Failure("--feature requires a value.", showUsage: true);
                    }

                    feature = optionValue;
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return FeedbackCommandParseResult.Failure(
                            "--api-base-url requires a value.",
                            showUsage: true);
                    }

                    apiBaseUrl = optionValue.Trim();
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return FeedbackCommandParseResult.Failure(
                            "--access-token requires a value.",
                            showUsage: true);
                    }

                    accessToken = optionValue.Trim();
                    break;

                default:
                    return FeedbackCommandParseResult.Failure(
                        $"Unrecognized option '{optionName}'.",
                        showUsage: true);
            }
        }

        // No option is required at this stage. Unset fields stay null for the handler to resolve
        // from configuration or reject.
        var options = new FeedbackCliOptions
        {
            WorkspaceId = workspaceId,
            TaskId = taskId,
            AgentName = agentName,
            ExecutionType = executionType,
            IsHelpful = isHelpful,
            Comment = comment,
            SuggestedAgent = suggestedAgent,
            Category = category,
            PromptId = promptId,
            PromptVersion = promptVersion,
            Feature = feature,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken
        };

        return FeedbackCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args)
        => args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));

    private static bool IsFeedbackSubmitCommand(string[] args)
        => args.Length >= 2
           && string.Equals(args[0], "feedback", StringComparison.OrdinalIgnoreCase)
           && string.Equals(args[1], "submit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exactly two arguments are required, so "feedback --help extra" is not matched here and then
    /// fails the submit check as unsupported.
    /// </summary>
    private static bool IsFeedbackHelpCommand(string[] args)
        => args.Length == 2
           && string.Equals(args[0], "feedback", StringComparison.OrdinalIgnoreCase)
           && (string.Equals(args[1], "--help", StringComparison.OrdinalIgnoreCase)
               || string.Equals(args[1], "-h", StringComparison.OrdinalIgnoreCase));

    private static bool TryParseBoolean(string value, out bool result)
    {
        // For example, " Yes " normalises to "yes" and yields true. "maybe" returns false and also
        // sets result to false, so callers must check the return value and not the out value
        // alone.
        var normalized = value.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "true":
            case "yes":
            case "1":
            case "t":
            case "y":
                result = true;
                return true;

            case "false":
            case "no":
            case "0":
            case "f":
            case "n":
                result = false;
                return true;

            default:
                result = false;
                return false;
        }
    }

    /// <summary>
    /// Gets usage text for the feedback CLI command.
    /// </summary>
    public static string GetUsage() => UsageText;
}
