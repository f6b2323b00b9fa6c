/*
 * Turns the raw arguments of the welsato conversations commands either into a filled
 * ConversationCliOptions wrapped in a success ConversationCommandParseResult, or into a failure
 * result that carries a message. Parse checks the verb and subcommand, then walks the remaining
 * tokens once, validating each option and keeping its value in a local. It then applies the
 * required-option rules for the chosen subcommand before copying those locals onto the options
 * object. Two helpers write repeatable metadata and participant options straight into the options
 * collections as they are met. GetUsage exposes the constant usage text, which is the only shared
 * data.
 */
using System.Globalization;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Conversations;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Holds no instance state; all members are static.
/// </summary>
public sealed class ConversationCommandParser
{
    /// <summary>
    /// Help text returned by GetUsage. Parse never reads it, so adding or changing an option means
    /// updating both this text and the flag switch in Parse.
    /// </summary>
    private const string UsageText = "Usage:\n" +
        "  welsato conversations start --subject <text> --initiator-id <guid> [options]\n" +
        "  welsato conversations list [options]\n" +
        "  welsato conversations show --conversation <slug|chat/...> [options]\n" +
        "  welsato conversations transcript --conversation <slug|chat/...> [options]\n" +
        "  welsato conversations export --conversation <slug|chat/...> [options]\n" +
        "  welsato conversations send --conversation <slug|chat/...> --message <text> [options]\n" +
        "  welsato conversations redact --conversation <slug|chat/...> --message-id <guid> --reason <text> --actor-id <guid> [options]\n" +
        "\nOptions:\n" +
        "  --workspace-id <guid>          Workspace identifier.\n" +
        "  --api-base-url <uri>           WelsaTo API base URL.\n" +
        "  --access-token <token>         Bearer token for the WelsaTo API.\n" +
        "  --output <table|json>          Output format (default table).\n" +
        "  --subject <text>               Conversation subject (start).\n" +
        "  --topic <value>                Conversation topic (start) or filter (list). Values: General, Prototype, TaskFollowUp, Operations.\n" +
        "  --slug <value>                 Explicit conversation slug (start).\n" +
        "  --initiator-id <guid>          Initiator identifier (start).\n" +
        "  --initiator-role <value>       Initiator role (start). Values: Human, Agent, System.\n" +
        "  --initiator-name <text>        Initiator display name (start).\n" +
        "  --metadata <k=v>               Conversation metadata entry (repeatable, start).\n" +
        "  --participant <id:role[:name]> Participant entry (repeatable, start).\n" +
        "  --initial-message <text>       Initial message body (start).\n" +
        "  --initial-role <value>         Initial message role (start). Values: User, Agent, System.\n" +
        "  --initial-author-id <guid>     Initial message author identifier (start).\n" +
        "  --initial-author-name <text>   Initial message author display name (start).\n" +
        "  --initial-metadata <k=v>       Initial message metadata entry (repeatable, start).\n" +
        "  --initial-created-at <ts>      Initial message timestamp in ISO-8601 format (start).\n" +
        "  --conversation <value>         Conversation slug or resource identifier (non-start commands).\n" +
        "  --message <text>               Message body (send).\n" +
        "  --message-role <value>         Message role (send). Values: User, Agent, System.\n" +
        "  --message-author-id <guid>     Message author identifier (send).\n" +
        "  --message-author-name <text>   Message author display name (send).\n" +
        "  --message-metadata <k=v>       Message metadata entry (repeatable, send).\n" +
        "  --message-created-at <ts>      Message timestamp in ISO-8601 format (send).\n" +
        "  --message-id <guid>            Message identifier to redact (redact).\n" +
        "  --actor-id <guid>              Actor performing the redaction (redact).\n" +
        "  --reason <text>                Reason explaining the redaction (redact).\n" +
        "  --replacement-body <text>      Optional replacement body after redaction (redact).\n" +
        "  --redacted-at <ts>             Optional redaction timestamp in ISO-8601 format (redact).\n" +
        "  --file <path>                  File path or directory to write transcript exports (export).\n" +
        "  --zip                         Write transcript export as a zip archive (export).\n" +
        "  --search <text>                Subject/slug search term (list).\n" +
        "  --updated-after <ts>           Only include threads updated after timestamp (list).\n" +
        "  --take <number>                Max threads to return (list, default 25, max 50).\n" +
        "  --help                         Display this message.";

    /// <summary>
    /// Returns at the first problem found, so a command line with several errors reports only the
    /// earliest one. Checks run in this order: the pre-checks, then the tokens from left to right,
    /// then required options, then the export-only check. Every failure passes true as its second
    /// argument. A help request is a failure with a null message.
    /// </summary>
    public static ConversationCommandParseResult Parse(string[] args)
    {
        // Null or empty input cannot even name the verb, so it is rejected before anything is
        // indexed.
        if (args is null || args.Length == 0)
        {
            return ConversationCommandParseResult.Failure("No command provided.", true);
        }

        // args[0] must be 'conversations', in any letter case.
        if (!IsConversationsCommand(args))
        {
            return ConversationCommandParseResult.Failure("Unsupported command. Use 'welsato conversations'.", true);
        }

        // Scans every argument, option values included, before any parsing. So '--help' or '-h' in
        // any case, anywhere, takes precedence over errors elsewhere. For example, 'conversations
        // bogus -h' returns the help result instead of an unsupported-subcommand failure, and
        // '--message -h' is taken as help rather than as a body.
        if (ContainsHelpFlag(args))
        {
            return ConversationCommandParseResult.Failure(null, true);
        }

        // Reached only when the verb is the sole argument, since the checks above already rule out
        // zero arguments.
        if (args.Length < 2)
        {
            return ConversationCommandParseResult.Failure("A conversations subcommand is required (start, list, show, transcript, export, send, redact).", true);
        }

        // Kept in its original case so that the error message echoes exactly what was typed.
        var subCommandToken = args[1];
        ConversationCommand command;
        // Subcommand matching ignores case, so 'SEND' selects Send. Option names further down are
        // matched case-sensitively.
        switch (subCommandToken.ToLowerInvariant())
        {
            case "start":
                command = ConversationCommand.Start;
                break;
            case "list":
                command = ConversationCommand.List;
                break;
            case "show":
                command = ConversationCommand.Show;
                break;
            case "transcript":
                command = ConversationCommand.Transcript;
                break;
            case "export":
                command = ConversationCommand.Export;
                break;
            case "send":
                command = ConversationCommand.Send;
                break;
            case "redact":
                command = ConversationCommand.Redact;
                break;
            default:
                return ConversationCommandParseResult.Failure($"Unsupported conversations subcommand '{subCommandToken}'.", true);
        }

        // Created before the loop so the repeatable-option helpers can add into its Metadata,
        // InitialMessageMetadata, MessageMetadata and Participants collections as tokens arrive.
        // Scalar values wait in locals and reach this object only after every check passes.
        var options = new ConversationCliOptions
        {
            Command = command
        };

        // One local per scalar option, where null means the option was not given. When an option
        // is repeated, each occurrence overwrites the previous one, so the last occurrence wins.
        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? outputFormat = null;
        string? subject = null;
        ConversationThreadTopic? topic = null;
        string? slug = null;
        Guid? initiatorId = null;
        ConversationParticipantRole? initiatorRole = null;
        string? initiatorDisplayName = null;
        string? conversation = null;
        string? initialMessageBody = null;
        ConversationMessageRole? initialMessageRole = null;
        Guid? initialMessageAuthorId = null;
        string? initialMessageAuthorDisplayName = null;
        DateTimeOffset? initialMessageCreatedAt = null;
        string? messageBody = null;
        ConversationMessageRole? messageRole = null;
        Guid? messageAuthorId = null;
        string? messageAuthorDisplayName = null;
        DateTimeOffset? messageCreatedAt = null;
        Guid? messageId = null;
        Guid? redactionActorId = null;
        string? redactionReason = null;
        string? replacementBody = null;
        DateTimeOffset? redactedAt = null;
        string? exportPath = null;
        bool zipExport = false;
        string? search = null;
        DateTimeOffset? updatedAfter = null;
        int? take = null;

        // Options start at index 2, after the verb and subcommand. The loop body can advance index
        // itself when it consumes a separate value token.
        for (var index = 2; index < args.Length; index++)
        {
            var token = args[index];
            // Positional arguments are not accepted. A bare word is valid only directly after an
            // option, which takes it as its value.
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return ConversationCommandParseResult.Failure($"Unexpected argument '{token}'.", true);
            }

            string flag;
            string? value = null;
            // Two spellings are accepted: '--flag=value' and '--flag value'. Indexes 0 and 1 hold
            // the dashes, so any '=' is at index 2 or later. The split is at the first '=', so
            // '--metadata=k=v' gives flag '--metadata' and value 'k=v'. '--subject=' gives an
            // empty value, which the subject check rejects.
            var equalsIndex = token.IndexOf('=');
            if (equalsIndex > 1)
            {
                flag = token[..equalsIndex];
                value = token[(equalsIndex + 1)..];
            }
            else
            {
                flag = token;
                // Takes the next token as the value unless it starts with '--'. A value that
                // itself begins with '--' must therefore use the '=' form. This runs for every
                // flag, so a value-less flag such as --zip followed by a bare word consumes that
                // word and drops it.
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    // The pre-increment steps past the consumed value, so the loop does not visit
                    // it again as an option.
                    value = args[++index];
                }
            }

            // Exact, case-sensitive comparison: '--Subject' falls through to the default case and
            // is reported as unrecognized.
            switch (flag)
            {
                case "--workspace-id":
                    // The whitespace test also covers a flag with no value token after it, where
                    // value stays null, before any GUID parsing is tried.
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var workspace))
                    {
                        return ConversationCommandParseResult.Failure("--workspace-id requires a valid GUID value.", true);
                    }

                    workspaceId = workspace;
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--api-base-url requires a value.", true);
                    }

                    // Text options are trimmed before they are stored, so surrounding spaces never
                    // reach the options object.
                    apiBaseUrl = value.Trim();
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--access-token requires a value.", true);
                    }

                    accessToken = value.Trim();
                    break;

                case "--output":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--output requires a value (table or json).", true);
                    }

                    // Any non-blank text is stored here; whether it says table or json is not
                    // checked in this method.
                    outputFormat = value.Trim();
                    break;

                case "--subject":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--subject requires a value.", true);
                    }

                    subject = value.Trim();
                    break;

                case "--topic":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--topic requires a value.", true);
                    }

                    // ignoreCase is true, so 'operations' matches Operations. Enum.TryParse also
                    // accepts plain integer strings.
                    if (!Enum.TryParse<ConversationThreadTopic>(value.Trim(), true, out var topicValue))
                    {
                        return ConversationCommandParseResult.Failure("Unsupported topic. Valid values: General, Prototype, TaskFollowUp, Operations.", true);
                    }

                    topic = topicValue;
                    break;

                case "--slug":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--slug requires a value.", true);
                    }

                    slug = value.Trim();
                    break;

                case "--initiator-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var initiator))
                    {
                        return ConversationCommandParseResult.Failure("--initiator-id requires a valid GUID value.", true);
                    }

                    initiatorId = initiator;
                    break;

                case "--initiator-role":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--initiator-role requires a value.", true);
                    }

                    if (!Enum.TryParse<ConversationParticipantRole>(value.Trim(), true, out var role))
                    {
                        return ConversationCommandParseResult.Failure("Unsupported initiator role. Valid values: Human, Agent, System.", true);
                    }

                    initiatorRole = role;
                    break;

                case "--initiator-name":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--initiator-name requires a value.", true);
                    }

                    initiatorDisplayName = value.Trim();
                    break;

                case "--metadata":
                    // A rejected entry aborts the whole parse. Entries that are accepted earlier
                    // in the same dictionary stay there, but the options object is discarded on
                    // failure.
                    if (!TryAddMetadata(value, options.Metadata))
                    {
                        return ConversationCommandParseResult.Failure("--metadata requires values in the form key=value.", true);
                    }

                    break;

                case "--participant":
                    // The helper supplies its own error message, which is passed through
                    // unchanged.
                    if (!TryAddParticipant(value, options.Participants, out var participantError))
                    {
                        return ConversationCommandParseResult.Failure(participantError, true);
                    }

                    break;

                case "--initial-message":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--initial-message requires a value.", true);
                    }

                    initialMessageBody = value.Trim();
                    break;

                case "--initial-role":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--initial-role requires a value.", true);
                    }

                    if (!Enum.TryParse<ConversationMessageRole>(value.Trim(), true, out var initialRole))
                    {
                        return ConversationCommandParseResult.Failure("Unsupported initial message role. Valid values: User, Agent, System.", true);
                    }

                    initialMessageRole = initialRole;
                    break;

                case "--initial-author-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var initialAuthor))
                    {
                        return ConversationCommandParseResult.Failure("--initial-author-id requires a valid GUID value.", true);
                    }

                    initialMessageAuthorId = initialAuthor;
                    break;

                case "--initial-author-name":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--initial-author-name requires a value.", true);
                    }

                    initialMessageAuthorDisplayName = value.Trim();
                    break;

                case "--initial-metadata":
                    if (!TryAddMetadata(value, options.InitialMessageMetadata))
                    {
                        return ConversationCommandParseResult.Failure("--initial-metadata requires values in the form key=value.", true);
                    }

                    break;

                case "--initial-created-at":
                    // DateTimeOffset.TryParse is called with no culture or format, so it accepts
                    // any date text the current culture can read, not only ISO-8601. A value given
                    // without an offset takes the local offset.
                    if (string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(value, out var createdAt))
                    {
                        return ConversationCommandParseResult.Failure("--initial-created-at requires an ISO-8601 timestamp.", true);
                    }

                    initialMessageCreatedAt = createdAt;
                    break;

                case "--conversation":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--conversation requires a value.", true);
                    }

                    conversation = value.Trim();
                    break;

                case "--message":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--message requires a value.", true);
                    }

                    messageBody = value.Trim();
                    break;

                case "--message-role":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--message-role requires a value.", true);
                    }

                    if (!Enum.TryParse<ConversationMessageRole>(value.Trim(), true, out var explicitMessageRole))
                    {
                        return ConversationCommandParseResult.Failure("Unsupported message role. Valid values: User, Agent, System.", true);
                    }

                    messageRole = explicitMessageRole;
                    break;

                case "--message-author-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var explicitMessageAuthor))
                    {
                        return ConversationCommandParseResult.Failure("--message-author-id requires a valid GUID value.", true);
                    }

                    messageAuthorId = explicitMessageAuthor;
                    break;

                case "--message-author-name":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--message-author-name requires a value.", true);
                    }

                    messageAuthorDisplayName = value.Trim();
                    break;

                case "--message-metadata":
                    if (!TryAddMetadata(value, options.MessageMetadata))
                    {
                        return ConversationCommandParseResult.Failure("--message-metadata requires values in the form key=value.", true);
                    }

                    break;

                case "--message-created-at":
                    // Same parsing rules as --initial-created-at.
                    if (string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(value, out var explicitMessageCreatedAt))
                    {
                        return ConversationCommandParseResult.Failure("--message-created-at requires an ISO-8601 timestamp.", true);
                    }

                    messageCreatedAt = explicitMessageCreatedAt;
                    break;

                case "--message-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var parsedMessageId))
                    {
                        return ConversationCommandParseResult.Failure("--message-id requires a valid GUID value.", true);
                    }

                    messageId = parsedMessageId;
                    break;

                case "--actor-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var parsedActorId))
                    {
                        return ConversationCommandParseResult.Failure("--actor-id requires a valid GUID value.", true);
                    }

                    redactionActorId = parsedActorId;
                    break;

                case "--reason":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--reason requires a value.", true);
                    }

                    redactionReason = value.Trim();
                    break;

                case "--replacement-body":
                    // Unlike the other text options, a blank or missing value is not an error
                    // here: it resets any earlier --replacement-body to null.
                    replacementBody = string.IsNullOrWhiteSpace(value)
                        ? null
                        : value.Trim();
                    break;

                case "--redacted-at":
                    // Same parsing rules as --initial-created-at; the value is stored only when it
                    // parses.
                    if (string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(value, out var parsedRedactedAt))
                    {
                        return ConversationCommandParseResult.Failure("--redacted-at requires an ISO-8601 timestamp.", true);
                    }

                    redactedAt = parsedRedactedAt;
                    break;

                case "--file":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--file requires a value.", true);
                    }

                    exportPath = value.Trim();
                    break;

                // A switch that needs no value. Any value attached, such as '--zip=no', is ignored
                // and zipExport still becomes true.
                case "--zip":
                    zipExport = true;
                    break;

                case "--search":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return ConversationCommandParseResult.Failure("--search requires a value.", true);
                    }

                    search = value.Trim();
                    break;

                case "--updated-after":
                    // Same culture-dependent parsing as the other timestamp options.
                    if (string.IsNullOrWhiteSpace(value) || !DateTimeOffset.TryParse(value, out var filterUpdatedAfter))
                    {
                        return ConversationCommandParseResult.Failure("--updated-after requires an ISO-8601 timestamp.", true);
                    }

                    updatedAfter = filterUpdatedAfter;
                    break;

                case "--take":
                    // Parsed with the invariant culture. NumberStyles.Integer allows surrounding
                    // whitespace and a leading sign, so '-3' parses here and is then rejected by
                    // the range check.
                    if (string.IsNullOrWhiteSpace(value) || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rawTake))
                    {
                        return ConversationCommandParseResult.Failure("--take requires an integer value.", true);
                    }

                    // Only the lower bound is enforced in this method; a value such as 500 is
                    // stored as given.
                    if (rawTake <= 0)
                    {
                        return ConversationCommandParseResult.Failure("--take must be greater than zero.", true);
                    }

                    take = rawTake;
                    break;

                // Reached for a token like '--help=x'. The whole-token help scan at the top does
                // not match it because of the suffix.
                case "--help":
                    return ConversationCommandParseResult.Failure(null, true);

                // Any option name not listed above fails the parse, so a misspelling is never
                // silently ignored.
                default:
                    return ConversationCommandParseResult.Failure($"Unrecognized option '{flag}'.", true);
            }
        }

        // Required options are checked only after all tokens are read, so their order on the
        // command line does not matter. List has no required options.
        switch (command)
        {
            case ConversationCommand.Start:
                if (string.IsNullOrWhiteSpace(subject))
                {
                    return ConversationCommandParseResult.Failure("Missing required option '--subject'.", true);
                }

                // initiatorId can only be non-null here after it passed GUID validation in the
                // loop.
                if (initiatorId == null)
                {
                    return ConversationCommandParseResult.Failure("Missing required option '--initiator-id'.", true);
                }

                break;

            case ConversationCommand.Show:
            case ConversationCommand.Transcript:
            case ConversationCommand.Export:
            case ConversationCommand.Send:
            case ConversationCommand.Redact:
                // Checked before the subcommand-specific rules below. A send missing both
                // --conversation and --message therefore reports the conversation first.
                if (string.IsNullOrWhiteSpace(conversation))
                {
                    return ConversationCommandParseResult.Failure("Missing required option '--conversation'.", true);
                }
                break;

            default:
                break;
        }

        switch (command)
        {
            case ConversationCommand.Send:
                if (string.IsNullOrWhiteSpace(messageBody))
                {
                    return ConversationCommandParseResult.Failure("Missing required option '--message' when using the send command.", true);
                }

                break;

            case ConversationCommand.Redact:
                // For redact, the three required options are checked in this order: message id,
                // actor id, then reason.
                if (messageId is null)
                {
                    return ConversationCommandParseResult.Failure("Missing required option '--message-id' when using the redact command.", true);
                }

                if (redactionActorId is null)
                {
                    return ConversationCommandParseResult.Failure("Missing required option '--actor-id' when using the redact command.", true);
                }

                if (string.IsNullOrWhiteSpace(redactionReason))
                {
                    return ConversationCommandParseResult.Failure("Missing required option '--reason' when using the redact command.", true);
                }

                break;

            default:
                break;
        }

        // Options that a subcommand does not use are otherwise accepted and kept; --file and --zip
        // are the only ones tied to a single subcommand. Even a bare '--zip' on show fails here.
        if (command != ConversationCommand.Export && (!string.IsNullOrWhiteSpace(exportPath) || zipExport))
        {
            return ConversationCommandParseResult.Failure("--file and --zip are only supported when using the export command.", true);
        }

        // Copying happens only after every check has passed, so a returned options object always
        // satisfies the required-option rules of its command.
        options.WorkspaceId = workspaceId;
        options.ApiBaseUrl = apiBaseUrl;
        options.AccessToken = accessToken;
        options.OutputFormat = outputFormat;
        options.Subject = subject;
        options.Topic = topic;
        options.Slug = slug;
        options.InitiatorId = initiatorId;
        options.InitiatorRole = initiatorRole;
        options.InitiatorDisplayName = initiatorDisplayName;
        options.Conversation = conversation;
        options.InitialMessageBody = initialMessageBody;
        options.InitialMessageRole = initialMessageRole;
        options.InitialMessageAuthorId = initialMessageAuthorId;
        options.InitialMessageAuthorDisplayName = initialMessageAuthorDisplayName;
        options.InitialMessageCreatedAt = initialMessageCreatedAt;
        options.MessageBody = messageBody;
        options.MessageRole = messageRole;
        options.MessageAuthorId = messageAuthorId;
        options.MessageAuthorDisplayName = messageAuthorDisplayName;
        options.MessageCreatedAt = messageCreatedAt;
        options.MessageId = messageId;
        options.RedactionActorId = redactionActorId;
        options.RedactionReason = redactionReason;
        options.ReplacementBody = replacementBody;
        options.RedactedAt = redactedAt;
        options.ExportPath = exportPath;
        options.ZipExport = zipExport;
        options.Search = search;
        options.UpdatedAfter = updatedAfter;
        options.Take = take;

        return ConversationCommandParseResult.Success(options);
    }

    /// <summary>
    /// Parses one 'key=value' entry into target and returns false on bad input. The caller turns
    /// that false into its own option-specific message.
    /// </summary>
    private static bool TryAddMetadata(string? value, Dictionary<string, string> target)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var separatorIndex = value.IndexOf('=');
        // Rejects a missing '=' (IndexOf returns -1), a leading '=' (no key) and a trailing '='
        // (no value). For example, 'a=b=c' passes and splits at the first '=', giving key 'a' and
        // value 'b=c'.
        if (separatorIndex <= 0 || separatorIndex == value.Length - 1)
        {
            return false;
        }

        var key = value[..separatorIndex].Trim();
        var val = value[(separatorIndex + 1)..].Trim();

        // Trimming can still leave one side blank, as in ' =x', which the index checks above let
        // through.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(val))
        {
            return false;
        }

        // Indexer assignment rather than Add, so a repeated key replaces the earlier value instead
        // of throwing.
        target[key] = val;
        return true;
    }

    /// <summary>
    /// Parses 'id:role[:displayName]' and appends one participant. On failure it adds nothing and
    /// sets error to a user-facing message. The same identifier given twice is appended twice, not
    /// merged.
    /// </summary>
    private static bool TryAddParticipant(string? value, List<ConversationParticipantOption> participants, out string? error)
    {
        // The out parameter must be assigned on every path; it stays null on success.
        error = null;

        if (string.IsNullOrWhiteSpace(value))
        {
            error = "--participant requires a value in the form id:role[:displayName].";
            return false;
        }

        // The first ':' ends the identifier. Guid.TryParse formats contain no colons, so this
        // split is unambiguous.
        var separatorIndex = value.IndexOf(':');
        // Rejects input with no ':' or with ':' at index 0 (no id), and input ending right after
        // the first ':' (no role).
        if (separatorIndex <= 0 || separatorIndex == value.Length - 1)
        {
            error = "--participant requires a value in the form id:role[:displayName].";
            return false;
        }

        var idSegment = value[..separatorIndex].Trim();
        if (!Guid.TryParse(idSegment, out var participantId))
        {
            error = "Participant identifier must be a valid GUID.";
            return false;
        }

        var remainder = value[(separatorIndex + 1)..];
        string roleSegment;
        string? displayName = null;

        // Only the second ':' separates the role from the display name. Everything after it,
        // colons included, is the name: for 'g:Agent:Bot: v2' the role is 'Agent' and the name is
        // 'Bot: v2'.
        var secondSeparator = remainder.IndexOf(':');
        if (secondSeparator >= 0)
        {
            roleSegment = remainder[..secondSeparator].Trim();
            displayName = remainder[(secondSeparator + 1)..].Trim();
        }
        else
        {
            roleSegment = remainder.Trim();
        }

        // Case-insensitive. An empty role, as in 'g::Bot', fails here.
        if (!Enum.TryParse<ConversationParticipantRole>(roleSegment, true, out var role))
        {
            error = "Unsupported participant role. Valid values: Human, Agent, System.";
            return false;
        }

        // A display name that is blank after trimming, as in 'g:Human:', is stored as null rather
        // than as an empty string.
        participants.Add(new ConversationParticipantOption
        {
            ParticipantId = participantId,
            Role = role,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName
        });

        return true;
    }

    /// <summary>
    /// Compares whole tokens ignoring case, so '-H' counts as help. '--help=x' does not match here
    /// and is handled inside the option loop instead.
    /// </summary>
    private static bool ContainsHelpFlag(string[] args)
    {
        return args.Any(arg =>
            string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The Length test makes this return false for an empty array without indexing it.
    /// </summary>
    private static bool IsConversationsCommand(string[] args)
    {
        return args.Length >= 1 && string.Equals(args[0], "conversations", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exposes the constant usage text. Parse never prints it; showing it is left to the caller.
    /// </summary>
    public static string GetUsage()
    {
        return UsageText;
    }
}
