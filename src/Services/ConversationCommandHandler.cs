/*
 * Runs one conversations command from the CLI. ExecuteAsync first turns the raw options into a
 * resolved set: workspace id, API base URI, access token, output format and the request object for
 * the chosen command. It builds an API context from that set, makes one API client call, and wraps
 * the outcome in a result with a numeric exit code. Option problems, request failures,
 * cancellation and other exceptions are caught in ExecuteAsync and mapped to exit codes rather
 * than rethrown. The export command can also write the transcript to disk as indented JSON, or as
 * a zip holding that JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Conversations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

public sealed class ConversationCommandHandler
{
    /// <summary>
    /// Shared by every export so the options object is built once; indented output is what lands in
    /// both the plain file and the zip entry.
    /// </summary>
    private static readonly JsonSerializerOptions ExportSerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Returned to callers cast to int in ConversationCliResult.ExitCode rather than as the enum
    /// itself.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        /// <summary>
        /// Also used for cancellation, so a cancelled run and a crash share code 3 and differ only
        /// by ErrorMessage and logging.
        /// </summary>
        UnexpectedError = 3
    }

    private readonly IConfiguration _configuration;
    private readonly IConversationApiClient _apiClient;
    /// <summary>
    /// Consulted once per run inside ResolveOptions, with the command-line token and the already
    /// resolved workspace id.
    /// </summary>
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<ConversationCommandHandler> _logger;

    public ConversationCommandHandler(
        IConfiguration configuration,
        IConversationApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<ConversationCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    public async Task<ConversationCliResult> ExecuteAsync(ConversationCliOptions options, CancellationToken ct)
    {
        try
        {
            // All option validation happens here before any network call, so a bad option never
            // reaches the API client and surfaces as exit code 1.
            var resolved = ResolveOptions(options);
            var context = new ConversationApiContext
            {
                ApiBaseUri = resolved.ApiBaseUri,
                WorkspaceId = resolved.WorkspaceId,
                Conversation = resolved.Conversation,
                AccessToken = resolved.AccessToken
            };

            switch (resolved.Command)
            {
                case ConversationCommand.Start:
                {
                    // ResolveOptions fills StartRequest only for Start, so this throw is a guard
                    // that the two switches stay in step; the same holds for the List, Send and
                    // Redact guards below.
                    var request = resolved.StartRequest ?? throw new ConversationCliValidationException("Start request was not resolved for the conversations command.");
                    var thread = await _apiClient.StartAsync(context, request, ct).ConfigureAwait(false);
                    return new ConversationCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Thread = thread,
                        ResolvedOptions = resolved
                    };
                }
                case ConversationCommand.List:
                {
                    var listOptions = resolved.ListOptions ?? throw new ConversationCliValidationException("List options were not resolved for the conversations command.");
                    var threads = await _apiClient.ListThreadsAsync(context, listOptions, ct).ConfigureAwait(false);
                    return new ConversationCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Threads = threads,
                        ResolvedOptions = resolved
                    };
                }
                case ConversationCommand.Show:
                {
                    // Show, Transcript and Export need only the conversation slug already carried
                    // in the context, so they pass no extra request.
                    var thread = await _apiClient.GetThreadAsync(context, ct).ConfigureAwait(false);
                    return new ConversationCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Thread = thread,
                        ResolvedOptions = resolved
                    };
                }
                case ConversationCommand.Transcript:
                {
                    var messages = await _apiClient.GetTranscriptAsync(context, ct).ConfigureAwait(false);
                    return new ConversationCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Messages = messages,
                        ResolvedOptions = resolved
                    };
                }
                case ConversationCommand.Export:
                {
                    var export = await _apiClient.ExportTranscriptAsync(context, ct).ConfigureAwait(false);

                    // Computed once and reused for both the written file name and the result, so
                    // the caller reports the same stamp that appears in the file name.
                    var exportTimestamp = ResolveExportTimestamp(export);

                    string? exportPath = null;
                    // Writing to disk is optional: with no export path the transcript is only
                    // returned, and ExportPath in the result stays null.
                    if (!string.IsNullOrWhiteSpace(resolved.ExportPath))
                    {
                        exportPath = await PersistExportAsync(resolved.ExportPath!, export, exportTimestamp, resolved.ZipExport, ct).ConfigureAwait(false);
                    }

                    return new ConversationCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        TranscriptExport = export,
                        ResolvedOptions = resolved,
                        ExportPath = exportPath,
                        ExportTimestamp = exportTimestamp
                    };
                }
                case ConversationCommand.Send:
                {
                    var request = resolved.AppendRequest ?? throw new ConversationCliValidationException("Append request was not resolved for the conversations command.");
                    var message = await _apiClient.AppendMessageAsync(context, request, ct).ConfigureAwait(false);
                    // Send and Redact each return a single message, wrapped in a one-element array
                    // so output code can treat them like a transcript.
                    return new ConversationCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Messages = new[] { message },
                        ResolvedOptions = resolved
                    };
                }
                case ConversationCommand.Redact:
                {
                    var request = resolved.RedactRequest ?? throw new ConversationCliValidationException("Redact request was not resolved for the conversations command.");
                    // MessageId is non-empty here because BuildRedactRequest rejects a missing id
                    // before ResolveOptions reads it.
                    var message = await _apiClient.RedactMessageAsync(context, resolved.MessageId, request, ct).ConfigureAwait(false);
                    return new ConversationCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Messages = new[] { message },
                        ResolvedOptions = resolved
                    };
                }
                default:
                    throw new ConversationCliValidationException("Unsupported conversations command.");
            }
        }
        catch (ConversationCliValidationException ex)
        {
            return new ConversationCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (ConversationCliRequestException ex)
        {
            // Request failures keep the client's Detail so callers can show more than the message;
            // they are not logged here.
            return new ConversationCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported without logging, since it comes from the caller's token
            // rather than a fault.
            return new ConversationCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Conversations command cancelled."
            };
        }
        catch (Exception ex)
        {
            // Only this branch logs. It also receives IO errors from export writing and an
            // ArgumentNullException for null options, both of which end with exit code 3.
            _logger.LogError(ex, "Unexpected error executing conversations CLI command.");
            return new ConversationCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = $"Unexpected error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Order matters: the workspace id must exist before the token provider is asked, because the
    /// token is looked up per workspace.
    /// </summary>
    private ResolvedConversationOptions ResolveOptions(ConversationCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);
        string? accessToken;
        try
        {
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            // Token configuration problems are rethrown as validation errors so ExecuteAsync
            // reports them with exit code 1, not as unexpected failures.
            throw new ConversationCliValidationException(ex.Message);
        }

        var outputFormat = ResolveOutputFormat(options);

        StartConversationRequestDto? startRequest = null;
        AppendConversationMessageRequestDto? appendRequest = null;
        RedactConversationMessageRequestDto? redactRequest = null;
        string? conversation = null;
        Guid messageId = Guid.Empty;
        ConversationThreadListOptions? listOptions = null;

        // Each command builds only the pieces it needs; every other request field stays null and
        // MessageId stays Guid.Empty.
        switch (options.Command)
        {
            case ConversationCommand.Start:
                startRequest = BuildStartRequest(options, workspaceId);
                break;
            case ConversationCommand.List:
                listOptions = BuildListOptions(options);
                break;
            case ConversationCommand.Send:
                appendRequest = BuildAppendRequest(options, workspaceId);
                conversation = ResolveConversation(options);
                break;
            case ConversationCommand.Redact:
                // BuildRedactRequest must run before the next line, because it throws when
                // MessageId is missing and so makes the null-forgiving read safe.
                redactRequest = BuildRedactRequest(options, workspaceId);
                conversation = ResolveConversation(options);
                messageId = options.MessageId!.Value;
                break;
            case ConversationCommand.Show:
            case ConversationCommand.Transcript:
            case ConversationCommand.Export:
                conversation = ResolveConversation(options);
                break;
            default:
                throw new ConversationCliValidationException("Unsupported conversations command.");
        }

        return new ResolvedConversationOptions
        {
            Command = options.Command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            Conversation = conversation,
            StartRequest = startRequest,
            AppendRequest = appendRequest,
            RedactRequest = redactRequest,
            MessageId = messageId,
            ListOptions = listOptions,
            ExportPath = string.IsNullOrWhiteSpace(options.ExportPath) ? null : options.ExportPath.Trim(),
            ZipExport = options.ZipExport
        };
    }

    /// <summary>
    /// An explicit --workspace-id wins; otherwise the configured value is used only if it parses as
    /// a Guid, so a malformed setting gives the same error as a missing one.
    /// </summary>
    private Guid ResolveWorkspaceId(ConversationCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        var configuredId = _configuration["WORKSPACE__ID"];
        if (Guid.TryParse(configuredId, out var parsedId))
        {
            return parsedId;
        }

        throw new ConversationCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    /// <summary>
    /// The order is the command-line URL, then the configured URL, then the local default. A
    /// command-line value that is not an absolute URI is rejected; a configured one is skipped.
    /// </summary>
    private Uri ResolveApiBaseUri(ConversationCliOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var providedUri))
        {
            return providedUri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new ConversationCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configuredUri))
        {
            return configuredUri;
        }

        // Fallback to the local API default when nothing else resolves.
        if (!Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var fallback))
        {
            throw new ConversationCliValidationException("Unable to determine a valid API base URL.");
        }

        return fallback;
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive: " JSON " resolves to Json, an absent value falls
    /// back to Table, and anything else such as "csv" is a validation error.
    /// </summary>
    private static ConversationOutputFormat ResolveOutputFormat(ConversationCliOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.OutputFormat))
        {
            return ConversationOutputFormat.Table;
        }

        return options.OutputFormat.Trim().ToLowerInvariant() switch
        {
            "table" => ConversationOutputFormat.Table,
            "json" => ConversationOutputFormat.Json,
            _ => throw new ConversationCliValidationException("Unsupported output format. Choose 'table' or 'json'.")
        };
    }

    /// <summary>
    /// Whitespace-only input is rejected the same as a missing value; a valid slug is returned
    /// trimmed.
    /// </summary>
    private static string ResolveConversation(ConversationCliOptions options)
    {
        var conversation = options.Conversation?.Trim();
        if (string.IsNullOrWhiteSpace(conversation))
        {
            throw new ConversationCliValidationException("Conversation identifier is required. Supply --conversation <slug>.");
        }

        return conversation;
    }

    /// <summary>
    /// Only Subject and InitiatorId are mandatory; missing Topic and InitiatorRole fall back to
    /// their enum defaults, and empty strings or metadata become null rather than empty values.
    /// </summary>
    private static StartConversationRequestDto BuildStartRequest(ConversationCliOptions options, Guid workspaceId)
    {
        if (string.IsNullOrWhiteSpace(options.Subject))
        {
            throw new ConversationCliValidationException("Subject is required when starting a conversation.");
        }

        if (!options.InitiatorId.HasValue)
        {
            throw new ConversationCliValidationException("InitiatorId is required when starting a conversation.");
        }

        var request = new StartConversationRequestDto
        {
            WorkspaceId = workspaceId,
            Subject = options.Subject.Trim(),
            Topic = options.Topic.GetValueOrDefault(),
            Slug = string.IsNullOrWhiteSpace(options.Slug) ? null : options.Slug.Trim(),
            InitiatorId = options.InitiatorId,
            InitiatorRole = options.InitiatorRole.GetValueOrDefault(),
            InitiatorDisplayName = string.IsNullOrWhiteSpace(options.InitiatorDisplayName) ? null : options.InitiatorDisplayName.Trim(),
            Metadata = options.Metadata.Count == 0 ? null : ConvertMetadata(options.Metadata)
        };

        // Participants stays unset when none were given, so the request carries no empty list.
        if (options.Participants.Count > 0)
        {
            request.Participants = options.Participants
                .Select(p => new ConversationParticipantDto
                {
                    ParticipantId = p.ParticipantId,
                    Role = p.Role,
                    DisplayName = p.DisplayName
                })
                .ToList();
        }

        // The initial message is built only when a body is present; the other initial-message
        // options are ignored without one.
        if (!string.IsNullOrWhiteSpace(options.InitialMessageBody))
        {
            request.InitialMessage = new ConversationMessageDraftDto
            {
                Role = options.InitialMessageRole.GetValueOrDefault(),
                Body = options.InitialMessageBody.Trim(),
                AuthorId = options.InitialMessageAuthorId,
                AuthorDisplayName = string.IsNullOrWhiteSpace(options.InitialMessageAuthorDisplayName) ? null : options.InitialMessageAuthorDisplayName.Trim(),
                Metadata = options.InitialMessageMetadata.Count == 0 ? null : ConvertMetadata(options.InitialMessageMetadata),
                CreatedAt = options.InitialMessageCreatedAt
            };
        }

        return request;
    }

    /// <summary>
    /// Topic, UpdatedAfter and Take pass through unchanged; only Search is trimmed or nulled before
    /// the object goes through Normalize.
    /// </summary>
    private static ConversationThreadListOptions BuildListOptions(ConversationCliOptions options)
    {
        return new ConversationThreadListOptions
        {
            Topic = options.Topic,
            Search = string.IsNullOrWhiteSpace(options.Search) ? null : options.Search.Trim(),
            UpdatedAfter = options.UpdatedAfter,
            Take = options.Take
        }.Normalize();
    }

    /// <summary>
    /// Body is the one required field; missing Role falls back to its enum default, and blank
    /// display names or empty metadata become null.
    /// </summary>
    private static AppendConversationMessageRequestDto BuildAppendRequest(ConversationCliOptions options, Guid workspaceId)
    {
        if (string.IsNullOrWhiteSpace(options.MessageBody))
        {
            throw new ConversationCliValidationException("Message body is required when sending a conversation message.");
        }

        return new AppendConversationMessageRequestDto
        {
            WorkspaceId = workspaceId,
            Role = options.MessageRole.GetValueOrDefault(),
            Body = options.MessageBody.Trim(),
            AuthorId = options.MessageAuthorId,
            AuthorDisplayName = string.IsNullOrWhiteSpace(options.MessageAuthorDisplayName) ? null : options.MessageAuthorDisplayName.Trim(),
            Metadata = options.MessageMetadata.Count == 0 ? null : ConvertMetadata(options.MessageMetadata),
            CreatedAt = options.MessageCreatedAt
        };
    }

    /// <summary>
    /// The three checks run in order, so with several values missing only the first problem is
    /// reported, starting with MessageId.
    /// </summary>
    private static RedactConversationMessageRequestDto BuildRedactRequest(ConversationCliOptions options, Guid workspaceId)
    {
        if (!options.MessageId.HasValue)
        {
            throw new ConversationCliValidationException("MessageId is required when redacting a message.");
        }

        if (!options.RedactionActorId.HasValue)
        {
            throw new ConversationCliValidationException("ActorId is required when redacting a message.");
        }

        if (string.IsNullOrWhiteSpace(options.RedactionReason))
        {
            throw new ConversationCliValidationException("Reason is required when redacting a message.");
        }

        return new RedactConversationMessageRequestDto
        {
            WorkspaceId = workspaceId,
            ActorId = options.RedactionActorId,
            Reason = options.RedactionReason.Trim(),
            ReplacementBody = string.IsNullOrWhiteSpace(options.ReplacementBody) ? null : options.ReplacementBody.Trim(),
            RedactedAt = options.RedactedAt
        };
    }

    /// <summary>
    /// The copy uses case-insensitive keys, so keys that differ only by case collapse into one
    /// entry holding the value enumerated last; for example Env=a then env=b leaves one entry with
    /// value b.
    /// </summary>
    private static Dictionary<string, string> ConvertMetadata(Dictionary<string, string> metadata)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in metadata)
        {
            result[pair.Key] = pair.Value;
        }

        return result;
    }

    private static async Task<string> PersistExportAsync(
        string exportPath,
        ConversationTranscriptExportCliDto export,
        DateTimeOffset exportTimestamp,
        bool zipExport,
        CancellationToken ct)
    {
        // The file name is built up front but used only when the path turns out to be a directory.
        var fileName = BuildExportFileName(export.Thread.Slug, zipExport, exportTimestamp);

        string resolvedPath;
        try
        {
            var fullPath = Path.GetFullPath(exportPath);
            // A path counts as a directory when it ends with a separator, already exists as a
            // directory, or has no extension; for example "out" becomes
            // out/<slug>-transcript-<stamp>.json, while "out.txt" with zip becomes "out.zip".
            var treatAsDirectory = exportPath.EndsWith(Path.DirectorySeparatorChar)
                                   || exportPath.EndsWith(Path.AltDirectorySeparatorChar)
                                   || (Directory.Exists(fullPath)
                                       && File.GetAttributes(fullPath).HasFlag(FileAttributes.Directory))
                                   || string.IsNullOrWhiteSpace(Path.GetExtension(fullPath));

            resolvedPath = treatAsDirectory
                ? Path.Combine(fullPath, fileName)
                : zipExport && !fullPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    ? Path.ChangeExtension(fullPath, ".zip")
                    : fullPath;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new ConversationCliValidationException($"Invalid export file path '{exportPath}': {ex.Message}");
        }

        var directory = Path.GetDirectoryName(resolvedPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Creates any missing parent directories and does nothing when they already exist, so
            // nested export paths need no prior setup.
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(export, ExportSerializerOptions);

        if (!zipExport)
        {
            // An existing file at this path is overwritten.
            await File.WriteAllTextAsync(resolvedPath, json, ct).ConfigureAwait(false);

            return resolvedPath;
        }

        // Create mode builds a fresh archive, replacing any earlier one as the JSON export does. The
        // entry inside always gets the ".json" name, so unzipping yields the same file a plain
        // export would write.
        File.Delete(resolvedPath);
        // The archive is disposed at the end of the method, after the entry stream below has been
        // closed; that order lets the entry finish before the archive is finalised.
        await using var archive = await ZipFile.OpenAsync(resolvedPath, ZipArchiveMode.Create, ct).ConfigureAwait(false);
        var archiveFileName = BuildExportFileName(export.Thread.Slug, zipExport: false, exportTimestamp);

        var entry = archive.CreateEntry(archiveFileName, CompressionLevel.SmallestSize);
        await using (var entryStream = await entry.OpenAsync(ct).ConfigureAwait(false))
        await using (var writer = new StreamWriter(entryStream))
        {
            await writer.WriteAsync(json.AsMemory(), ct).ConfigureAwait(false);
            // The explicit flush pushes the buffered JSON into the entry stream before the writer
            // and stream are disposed.
            await writer.FlushAsync(ct).ConfigureAwait(false);
        }

        return resolvedPath;
    }

    /// <summary>
    /// Prefers the thread's last update, then its creation time, and uses the current UTC time only
    /// when both are unset (default), so repeated exports of an unchanged thread get the same name.
    /// </summary>
    private static DateTimeOffset ResolveExportTimestamp(ConversationTranscriptExportCliDto export)
    {
        if (export.Thread.UpdatedAt != default)
        {
            return export.Thread.UpdatedAt;
        }

        if (export.Thread.CreatedAt != default)
        {
            return export.Thread.CreatedAt;
        }

        return DateTimeOffset.UtcNow;
    }

    private static string BuildExportFileName(string? slug, bool zipExport, DateTimeOffset timestamp)
    {
        // Separators and colons are replaced first on every platform, then whatever the current OS
        // reports as invalid; for example the slug "a/b:c" becomes
        // "a-b-c-transcript-<stamp>.json".
        var baseSlug = string.IsNullOrWhiteSpace(slug) ? "conversation" : slug;
        baseSlug = baseSlug.Replace(':', '-')
            .Replace('/', '-')
            .Replace('\\', '-');
        baseSlug = Path.GetInvalidFileNameChars().Aggregate(baseSlug, (current, invalidChar) => current.Replace(invalidChar, '-'));
        // Converted to UTC and formatted with the invariant culture, so the stamp is the same
        // whatever the local time zone or culture and ends in a literal Z.
        var formattedTimestamp = timestamp.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        var extension = zipExport ? "zip" : "json";
        return $"{baseSlug}-transcript-{formattedTimestamp}.{extension}";
    }
}
