/*
 * Turns the argument array of a "clarifier" CLI call into a ClarifierCliOptions record wrapped in
 * a ClarifierCommandParseResult, or into a failure that carries a message and a flag asking the
 * caller to print usage. Parse checks the command word, the help flag and the subcommand, in that
 * order. It then walks the remaining tokens once, collecting each option into a local variable.
 * Finally it applies the required-field rules for each subcommand and builds the options in a
 * single with expression. TryParseKeyValue serves the repeatable key=value options, GetUsage
 * exposes the usage text, and the class holds no state between calls.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses clarifier commands routed through the WelsaTo CLI.
/// </summary>
public sealed class ClarifierCommandParser
{
    /// <summary>
    /// Static text kept by hand and not generated from the option switch in Parse, so adding or
    /// renaming an option means editing both places. The "-h" alias that ContainsHelpFlag accepts
    /// is not listed here.
    /// </summary>
    private const string UsageText = "Usage:\n" +
        "  welsato clarifier get --task-id <guid> [options]\n" +
        "  welsato clarifier start --task-id <guid> --summary <text> --prompt <text> --channel <name> --trigger <reason> [options]\n" +
        "  welsato clarifier respond --task-id <guid> --message <text> [options]\n" +
        "  welsato clarifier resolve --task-id <guid> --outcome <completed|escalated|cancelled> [options]\n\n" +
        "Options:\n" +
        "  --workspace-id <guid>         Workspace identifier.\n" +
        "  --api-base-url <uri>          WelsaTo API base URL.\n" +
        "  --access-token <token>        Bearer token for the WelsaTo API.\n" +
        "  --output <json|table>         Output format when printing clarifier state (default table).\n" +
        "  --task-execution-id <guid>    Task execution identifier (start only).\n" +
        "  --external-ref <value>        External reference identifier (start/respond).\n" +
        "  --external-url <uri>          External URL associated with the clarifier (start only).\n" +
        "  --recipient <id>              Intended responder identifier (start only).\n" +
        "  --requested-by <id>           Actor requesting the clarifier (start only).\n" +
        "  --requested-by-name <name>    Display name for the requesting actor (start only).\n" +
        "  --prompt-metadata <k=v>       Prompt metadata entry (repeatable, start only).\n" +
        "  --evidence <k=v>              Evidence entry (repeatable, start only).\n" +
        "  --question <text>             Follow-up question to append (repeatable, start only).\n" +
        "  --channel <name>              Channel associated with the request or response.\n" +
        "  --responder <id>              Responder identifier (respond only).\n" +
        "  --responder-name <name>       Responder display name (respond only).\n" +
        "  --responder-email <email>     Responder email (respond only).\n" +
        "  --received-at <timestamp>     Response timestamp in ISO-8601 format (respond only).\n" +
        "  --message <text>              Response body (respond only).\n" +
        "  --response-metadata <k=v>     Response metadata entry (repeatable, respond only).\n" +
        "  --notes <text>                Resolution notes (resolve only).\n" +
        "  --actor <id>                  Actor identifier resolving the clarifier (resolve only).\n" +
        "  --actor-name <name>           Actor display name (resolve only).\n" +
        "  --actor-email <email>         Actor email address (resolve only).\n" +
        "  --occurred-at <timestamp>     Resolution timestamp in ISO-8601 format (resolve only).\n" +
        "  --follow-up <text>            Follow-up message appended during resolution (resolve only).\n" +
        "  --follow-up-channel <name>    Channel for the follow-up message (resolve only).\n" +
        "  --resolution-metadata <k=v>   Resolution metadata entry (repeatable, resolve only).\n" +
        "  --help                        Display this message.";

    /// <summary>
    /// Parses the supplied arguments into clarifier CLI options.
    /// </summary>
    /// <param name="args">Arguments beyond the root command lane.</param>
    /// <returns>A parse result describing success or failure.</returns>
    public static ClarifierCommandParseResult Parse(string[] args)
    {
        // An empty array fails here with usage shown, before any index into args is attempted.
        if (args is null || args.Length == 0)
        {
            return ClarifierCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // This runs before the help check, so "welsato foo --help" reports an unsupported
        // command rather than showing help.
        if (!IsClarifierCommand(args))
        {
            return ClarifierCommandParseResult.Failure("Unsupported command. Use 'welsato clarifier'.", showUsage: true);
        }

        // ContainsHelpFlag scans every token, including tokens that would otherwise be read as
        // option values. So "--message -h" shows help instead of recording "-h" as the message. A
        // help request comes back as a failure with a null message and showUsage true, which
        // callers can tell apart from a real error by the null message.
        if (ContainsHelpFlag(args))
        {
            return ClarifierCommandParseResult.Failure(null, showUsage: true);
        }

        // This only fires for a bare "clarifier", because the length-zero case and a wrong first
        // word were already rejected above.
        if (args.Length < 2)
        {
            return ClarifierCommandParseResult.Failure("A clarifier subcommand is required (get, start, respond, resolve).", showUsage: true);
        }

        string subcommand = args[1];
        ClarifierCommand command;
        // Subcommands are matched case-insensitively, so "START" selects Start. The option names
        // below are matched by an ordinal, case-sensitive switch, so "--Task-Id" is reported as
        // unrecognized.
        switch (subcommand.ToLowerInvariant())
        {
            case "get":
                command = ClarifierCommand.Get;
                break;
            case "start":
                command = ClarifierCommand.Start;
                break;
            case "respond":
                command = ClarifierCommand.Respond;
                break;
            case "resolve":
                command = ClarifierCommand.Resolve;
                break;
            default:
                return ClarifierCommandParseResult.Failure($"Unsupported clarifier subcommand '{subcommand}'.", showUsage: true);
        }

        // Only Command is set here. Every other property is filled in at the end by the with
        // expression, after all tokens and the subcommand rules have been checked.
        var options = new ClarifierCliOptions
        {
            Command = command
        };

    // Each option is collected into its own local until parsing ends, so options may appear in any
    // order. A scalar option given twice keeps its last value, because each case simply overwrites
    // its local.
    Guid? workspaceId = null;
    Guid? taskId = null;
    Guid? taskExecutionId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? outputFormat = null;
        string? summary = null;
        string? prompt = null;
        string? channel = null;
        string? trigger = null;
        string? externalReference = null;
        string? externalUrl = null;
        string? recipient = null;
        string? requestedBy = null;
    string? requestedByDisplayName = null;
    // The metadata and evidence maps compare keys ignoring case. "--evidence Env=a --evidence
    // env=b" leaves one entry holding "b", under the key casing of the first insert.
    var promptMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var evidence = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Questions keep their insertion order. Duplicates are dropped by a case-insensitive check
    // further down.
    var questions = new List<string>();
        string? responder = null;
        string? responderDisplayName = null;
        string? responderEmail = null;
    string? responseMessage = null;
    string? responseChannel = null;
    DateTimeOffset? responseReceivedAt = null;
    string? responseExternalReference = null;
    var responseMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    string? outcome = null;
    string? resolutionNotes = null;
    string? actor = null;
    string? actorDisplayName = null;
    string? actorEmail = null;
    DateTimeOffset? occurredAt = null;
    string? followUpMessage = null;
    string? followUpChannel = null;
    var resolutionMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Index 0 is "clarifier" and index 1 is the subcommand, so options start at index 2.
        for (int i = 2; i < args.Length; i++)
        {
            string token = args[i];

            // Positional arguments are not supported: any token that is not an option, and was not
            // consumed as the value of the preceding option, ends parsing with an error.
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return ClarifierCommandParseResult.Failure($"Unexpected argument '{token}'.", showUsage: true);
            }

            string? optionValue = null;
            string optionName;
            // Only the first '=' splits the token. "--prompt-metadata=k=v" gives the name
            // "--prompt-metadata" and the value "k=v", which TryParseKeyValue then splits again.
            int equalsIndex = token.IndexOf('=');

            // A token already known to start with "--" can only have '=' at index 2 or later, so
            // any inline '=' takes this branch. "--summary=" yields an empty value, which the
            // summary case then rejects as missing.
            if (equalsIndex > 1)
            {
                optionName = token[..equalsIndex];
                optionValue = token[(equalsIndex + 1)..];
            }
            else
            {
                optionName = token;
                // The next token is taken as the value only if it does not itself start with "--".
                // A value that begins with "--" must therefore use the inline "--name=value" form.
                // When no value follows, optionValue stays null and the matching case reports it
                // as missing.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    // The pre-increment makes the loop skip the consumed value on its next pass.
                    optionValue = args[++i];
                }
            }

            // Apart from --external-ref, no case checks the subcommand. An option described as
            // belonging to one subcommand is accepted and stored whichever subcommand was given.
            switch (optionName)
            {
                case "--workspace-id":
                    // Guid.TryParse accepts the usual GUID layouts, for example with or without
                    // hyphens or braces. Blank and unparsable values share one error message.
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out Guid workspaceGuid))
                    {
                        return ClarifierCommandParseResult.Failure("--workspace-id requires a valid GUID value.", showUsage: true);
                    }

                    workspaceId = workspaceGuid;
                    break;

                case "--task-id":
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out Guid taskGuid))
                    {
                        return ClarifierCommandParseResult.Failure("--task-id requires a valid GUID value.", showUsage: true);
                    }

                    taskId = taskGuid;
                    break;

                case "--task-execution-id":
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out Guid taskExecutionGuid))
                    {
                        return ClarifierCommandParseResult.Failure("--task-execution-id requires a valid GUID value.", showUsage: true);
                    }

                    taskExecutionId = taskExecutionGuid;
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--api-base-url requires a value.", showUsage: true);
                    }

                    // String options are stored trimmed, so a quoted value with surrounding spaces
                    // loses them.
                    apiBaseUrl = optionValue.Trim();
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--access-token requires a value.", showUsage: true);
                    }

                    accessToken = optionValue.Trim();
                    break;

                case "--output":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--output requires a value (json or table).", showUsage: true);
                    }

                    // Any non-blank value is accepted here. Whether it is "json" or "table" is
                    // left for whatever later code reads OutputFormat.
                    outputFormat = optionValue.Trim();
                    break;

                case "--summary":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--summary requires a value.", showUsage: true);
                    }

                    summary = optionValue.Trim();
                    break;

                case "--prompt":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--prompt requires a value.", showUsage: true);
                    }

                    prompt = optionValue.Trim();
                    break;

                case "--channel":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--channel requires a value.", showUsage: true);
                    }

                    channel = optionValue.Trim();
                    break;

                case "--trigger":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--trigger requires a value.", showUsage: true);
                    }

                    trigger = optionValue.Trim();
                    break;

                case "--external-ref":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--external-ref requires a value.", showUsage: true);
                    }

                    // --external-ref is the one option whose destination depends on the
                    // subcommand: Respond stores it as the response's reference, and every other
                    // subcommand stores it as the clarifier's reference.
                    if (command == ClarifierCommand.Respond)
                    {
                        responseExternalReference = optionValue.Trim();
                    }
                    else
                    {
                        externalReference = optionValue.Trim();
                    }

                    break;

                case "--external-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--external-url requires a value.", showUsage: true);
                    }

                    externalUrl = optionValue.Trim();
                    break;

                case "--recipient":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--recipient requires a value.", showUsage: true);
                    }

                    recipient = optionValue.Trim();
                    break;

                case "--requested-by":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--requested-by requires a value.", showUsage: true);
                    }

                    requestedBy = optionValue.Trim();
                    break;

                case "--requested-by-name":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--requested-by-name requires a value.", showUsage: true);
                    }

                    requestedByDisplayName = optionValue.Trim();
                    break;

                case "--prompt-metadata":
                    // TryParseKeyValue also rejects a null value, so "--prompt-metadata" with
                    // nothing after it fails here rather than storing an empty entry.
                    if (!TryParseKeyValue(optionValue, out string metadataKey, out string metadataValue))
                    {
                        return ClarifierCommandParseResult.Failure("--prompt-metadata expects key=value.", showUsage: true);
                    }

                    // The indexer assignment lets a repeated key overwrite the earlier value
                    // instead of throwing, as Add would.
                    promptMetadata[metadataKey] = metadataValue;
                    break;

                case "--evidence":
                    if (!TryParseKeyValue(optionValue, out string evidenceKey, out string evidenceValue))
                    {
                        return ClarifierCommandParseResult.Failure("--evidence expects key=value.", showUsage: true);
                    }

                    evidence[evidenceKey] = evidenceValue;
                    break;

                case "--question":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--question requires a value.", showUsage: true);
                    }

                    string normalizedQuestion = optionValue.Trim();
                    // The question is trimmed before the duplicate check, so " Why? " and "why?"
                    // count as the same question, and the first spelling seen is the one kept.
                    if (!questions.Contains(normalizedQuestion, StringComparer.OrdinalIgnoreCase))
                    {
                        questions.Add(normalizedQuestion);
                    }
                    break;

                case "--responder":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--responder requires a value.", showUsage: true);
                    }

                    responder = optionValue.Trim();
                    break;

                case "--responder-name":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--responder-name requires a value.", showUsage: true);
                    }

                    responderDisplayName = optionValue.Trim();
                    break;

                case "--responder-email":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--responder-email requires a value.", showUsage: true);
                    }

                    responderEmail = optionValue.Trim();
                    break;

                case "--received-at":
                    // DateTimeOffset.TryParse with no culture argument uses the current culture,
                    // so it also accepts forms other than ISO-8601. A value without an offset is
                    // read as local time.
                    if (string.IsNullOrWhiteSpace(optionValue) || !DateTimeOffset.TryParse(optionValue, out DateTimeOffset receivedAt))
                    {
                        return ClarifierCommandParseResult.Failure("--received-at requires an ISO-8601 timestamp.", showUsage: true);
                    }

                    responseReceivedAt = receivedAt;
                    break;

                case "--message":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--message requires a value.", showUsage: true);
                    }

                    responseMessage = optionValue.Trim();
                    break;

                case "--response-metadata":
                    if (!TryParseKeyValue(optionValue, out string responseMetadataKey, out string responseMetadataValue))
                    {
                        return ClarifierCommandParseResult.Failure("--response-metadata expects key=value.", showUsage: true);
                    }

                    responseMetadata[responseMetadataKey] = responseMetadataValue;
                    break;

                case "--outcome":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--outcome requires a value.", showUsage: true);
                    }

                    // The outcome is stored as given after trimming. It is not checked against the
                    // completed, escalated and cancelled values listed in the usage text.
                    outcome = optionValue.Trim();
                    break;

                case "--notes":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--notes requires a value.", showUsage: true);
                    }

                    resolutionNotes = optionValue.Trim();
                    break;

                case "--actor":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--actor requires a value.", showUsage: true);
                    }

                    actor = optionValue.Trim();
                    break;

                case "--actor-name":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--actor-name requires a value.", showUsage: true);
                    }

                    actorDisplayName = optionValue.Trim();
                    break;

                case "--actor-email":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--actor-email requires a value.", showUsage: true);
                    }

                    actorEmail = optionValue.Trim();
                    break;

                case "--occurred-at":
                    // This is parsed the same way as --received-at, so the same culture and
                    // local-offset rules apply.
                    if (string.IsNullOrWhiteSpace(optionValue) || !DateTimeOffset.TryParse(optionValue, out DateTimeOffset parsedOccurredAt))
                    {
                        return ClarifierCommandParseResult.Failure("--occurred-at requires an ISO-8601 timestamp.", showUsage: true);
                    }

                    occurredAt = parsedOccurredAt;
                    break;

                case "--follow-up":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--follow-up requires a value.", showUsage: true);
                    }

                    followUpMessage = optionValue.Trim();
                    break;

                case "--follow-up-channel":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return ClarifierCommandParseResult.Failure("--follow-up-channel requires a value.", showUsage: true);
                    }

                    followUpChannel = optionValue.Trim();
                    break;

                case "--resolution-metadata":
                    if (!TryParseKeyValue(optionValue, out string resolutionMetadataKey, out string resolutionMetadataValue))
                    {
                        return ClarifierCommandParseResult.Failure("--resolution-metadata expects key=value.", showUsage: true);
                    }

                    resolutionMetadata[resolutionMetadataKey] = resolutionMetadataValue;
                    break;

                // Both "--name value" and "--name=value" spellings reach this point with the same
                // optionName, so the message shows only the name part.
                default:
                    return ClarifierCommandParseResult.Failure($"Unrecognized option '{optionName}'.", showUsage: true);
            }
        }

        // The task ID is required for every subcommand, get included. It is checked only after all
        // tokens are read, so a bad option later on the line is reported before a missing task ID.
        if (!taskId.HasValue)
        {
            return ClarifierCommandParseResult.Failure("--task-id is required.", showUsage: true);
        }

        // Required fields are checked in a fixed order and the first one missing is reported. A
        // start call missing both summary and prompt names only --summary. Get has no case here
        // and needs nothing beyond the task ID.
        switch (command)
        {
            case ClarifierCommand.Start:
                if (string.IsNullOrWhiteSpace(summary))
                {
                    return ClarifierCommandParseResult.Failure("--summary is required when starting a clarifier.", showUsage: true);
                }

                if (string.IsNullOrWhiteSpace(prompt))
                {
                    return ClarifierCommandParseResult.Failure("--prompt is required when starting a clarifier.", showUsage: true);
                }

                if (string.IsNullOrWhiteSpace(channel))
                {
                    return ClarifierCommandParseResult.Failure("--channel is required when starting a clarifier.", showUsage: true);
                }

                if (string.IsNullOrWhiteSpace(trigger))
                {
                    return ClarifierCommandParseResult.Failure("--trigger is required when starting a clarifier.", showUsage: true);
                }

                break;

            case ClarifierCommand.Respond:
                if (string.IsNullOrWhiteSpace(responseMessage))
                {
                    return ClarifierCommandParseResult.Failure("--message is required when recording a response.", showUsage: true);
                }

                // Respond has no option of its own for a channel, so the shared --channel value
                // becomes the response channel. It also stays in Channel, because the with
                // expression below copies both.
                if (!string.IsNullOrWhiteSpace(channel))
                {
                    responseChannel = channel.Trim();
                }

                break;

            case ClarifierCommand.Resolve:
                if (string.IsNullOrWhiteSpace(outcome))
                {
                    return ClarifierCommandParseResult.Failure("--outcome is required when resolving a clarifier.", showUsage: true);
                }

                // --channel serves as a fallback for the follow-up channel only when
                // --follow-up-channel was not given, whatever order the two options appeared in.
                if (!string.IsNullOrWhiteSpace(channel) && followUpChannel is null)
                {
                    followUpChannel = channel.Trim();
                }

                break;
        }

        // Every collected local is copied into the options here, including ones that have nothing
        // to do with the chosen subcommand, so readers of the result must decide which properties
        // to use based on Command.
        options = options with
        {
            WorkspaceId = workspaceId,
            TaskId = taskId,
            TaskExecutionId = taskExecutionId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            Summary = summary,
            Prompt = prompt,
            Channel = channel,
            Trigger = trigger,
            ExternalReference = externalReference,
            ExternalUrl = externalUrl,
            Recipient = recipient,
            RequestedBy = requestedBy,
            RequestedByDisplayName = requestedByDisplayName,
            PromptMetadata = promptMetadata,
            Evidence = evidence,
            Questions = questions,
            Responder = responder,
            ResponderDisplayName = responderDisplayName,
            ResponderEmail = responderEmail,
            ResponseMessage = responseMessage,
            ResponseChannel = responseChannel,
            ResponseReceivedAt = responseReceivedAt,
            ResponseExternalReference = responseExternalReference,
            ResponseMetadata = responseMetadata,
            Outcome = outcome,
            ResolutionNotes = resolutionNotes,
            Actor = actor,
            ActorDisplayName = actorDisplayName,
            ActorEmail = actorEmail,
            OccurredAt = occurredAt,
            FollowUpMessage = followUpMessage,
            FollowUpChannel = followUpChannel,
            ResolutionMetadata = resolutionMetadata
        };

        // Success carries no message and never asks for usage.
        return ClarifierCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        // Both spellings are compared ignoring case, so "--HELP" and "-H" also count. The scan
        // covers the command word and subcommand as well.
        return args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The zero-length guard lets this helper run on its own even though Parse has already rejected
    /// empty input.
    /// </summary>
    private static bool IsClarifierCommand(string[] args)
        => args.Length > 0 && string.Equals(args[0], "clarifier", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The out values are set to empty strings before any check, so on a false return they are
    /// empty and never stale.
    /// </summary>
    private static bool TryParseKeyValue(string? raw, out string key, out string value)
    {
        key = string.Empty;
        value = string.Empty;

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        int separator = raw.IndexOf('=');
        // A separator at index 0 means an empty key, -1 means there is no '=', and the last index
        // means an empty value. All three are rejected before any slicing.
        if (separator <= 0 || separator == raw.Length - 1)
        {
            return false;
        }

        // Only the first '=' splits, so "a=b=c" gives the key "a" and the value "b=c". The two
        // trims turn "env = prod" into the key "env" and the value "prod".
        key = raw[..separator].Trim();
        value = raw[(separator + 1)..].Trim();
        // The check is repeated after trimming, so an input such as " =x", whose key is all
        // spaces, still fails.
        return key.Length > 0 && value.Length > 0;
    }

    /// <summary>
    /// Retrieves formatted usage text for the clarifier command lane.
    /// </summary>
    /// <returns>Usage guidance for the clarifier commands.</returns>
    public static string GetUsage() => UsageText;
}

/// <summary>
/// IsSuccess tells the two shapes apart: success carries Options and no message, while failure
/// carries null Options and an optional message. Callers should check IsSuccess before reading
/// Options.
/// </summary>
public sealed record ClarifierCommandParseResult(bool IsSuccess, ClarifierCliOptions? Options, string? ErrorMessage, bool ShowUsage)
{
    /// <summary>
    /// Creates a failed parse response.
    /// </summary>
    /// <param name="message">The diagnostic message.</param>
    /// <param name="showUsage">True to prepend usage text.</param>
    /// <returns>The failure result.</returns>
    public static ClarifierCommandParseResult Failure(string? message, bool showUsage)
        => new(false, null, message, showUsage);

    /// <summary>
    /// Creates a successful parse response.
    /// </summary>
    /// <param name="options">Parsed options.</param>
    /// <returns>The success result.</returns>
    public static ClarifierCommandParseResult Success(ClarifierCliOptions options)
        => new(true, options, null, false);
}
