/*
 * Turns a parsed clarifier command-line request into one call on the clarifier API client, and
 * returns the outcome as a result that carries a numeric exit code. ExecuteAsync first runs
 * ResolveOptions. That step takes each setting from the explicit option or else from
 * configuration, gets an access token for the chosen workspace, and builds the payload that
 * matches the command. ExecuteAsync then sends Get, Start, Respond or Resolve to the client, using
 * a context built from the resolved values. Every string input passes through Normalize, so blank
 * text counts as absent throughout. Failures travel as exceptions during resolution and become
 * exit codes and messages only in ExecuteAsync's catch blocks, so no exception leaves that method.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;
using WelsaTo.Tasks.Clarifier;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Handles `clarifier` sub-commands for the CLI. Translates command-line options
/// into API client invocations and returns the resulting clarifier state.
/// </summary>
public sealed class ClarifierCommandHandler
{
    /// <summary>
    /// Read only as a fallback, for the workspace id, task id, API base URL and output format keys,
    /// when the matching option is absent.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly IAgentClarifierApiClient _apiClient;
    /// <summary>
    /// Used only inside ResolveOptions, after the workspace id is known, because the token is
    /// requested for that workspace.
    /// </summary>
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<ClarifierCommandHandler> _logger;

    public ClarifierCommandHandler(
        IConfiguration configuration,
        IAgentClarifierApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<ClarifierCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// Validation problems map to exit code 1, and client request failures map to 2 along with the
    /// client's detail. Cancellation and any other exception map to 3, and only that last case is
    /// logged. Error results leave State and ResolvedOptions unset. A null options argument fails
    /// inside ResolveOptions and lands in the generic branch.
    /// </summary>
    public async Task<ClarifierCliResult> ExecuteAsync(ClarifierCliOptions options, CancellationToken ct)
    {
        try
        {
            var resolved = ResolveOptions(options);
            var context = new ClarifierApiContext
            {
                ApiBaseUri = resolved.ApiBaseUri,
                WorkspaceId = resolved.WorkspaceId,
                TaskId = resolved.TaskId,
                AccessToken = resolved.AccessToken
            };

            // ResolveOptions has already rejected unknown commands before this point, and each
            // non-Get arm reads the payload that ResolveOptions built for that same command.
            var state = resolved.Command switch
            {
                ClarifierCommand.Get => await _apiClient.GetAsync(context, ct).ConfigureAwait(false),
                ClarifierCommand.Start => await ExecuteStartAsync(resolved, context, ct).ConfigureAwait(false),
                ClarifierCommand.Respond => await ExecuteRespondAsync(resolved, context, ct).ConfigureAwait(false),
                ClarifierCommand.Resolve => await ExecuteResolveAsync(resolved, context, ct).ConfigureAwait(false),
                _ => throw new ClarifierCliValidationException("Unsupported clarifier command.")
            };

            return new ClarifierCliResult
            {
                ExitCode = (int)ExitCode.Success,
                State = state,
                ResolvedOptions = resolved
            };
        }
        catch (ClarifierCliValidationException ex)
        {
            return new ClarifierCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (ClarifierCliRequestException ex)
        {
            return new ClarifierCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            return new ClarifierCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Clarifier command cancelled."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error executing clarifier CLI command.");
            return new ClarifierCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Unexpected error: " + ex.Message
            };
        }
    }

    private async Task<ClarifierStateDto> ExecuteStartAsync(
        ResolvedClarifierOptions resolved,
        ClarifierApiContext context,
        CancellationToken ct)
    {
        // ResolveOptions sets only the payload that matches the command, so this check turns a
        // missing start payload into a validation error instead of sending a request without one.
        var payload = resolved.StartPayload ?? throw new ClarifierCliValidationException("Start payload was not resolved for the clarifier command.");
        return await _apiClient.StartAsync(context, payload, ct).ConfigureAwait(false);
    }

    private async Task<ClarifierStateDto> ExecuteRespondAsync(
        ResolvedClarifierOptions resolved,
        ClarifierApiContext context,
        CancellationToken ct)
    {
        var payload = resolved.ResponsePayload ?? throw new ClarifierCliValidationException("Response payload was not resolved for the clarifier command.");
        return await _apiClient.RespondAsync(context, payload, ct).ConfigureAwait(false);
    }

    private async Task<ClarifierStateDto> ExecuteResolveAsync(
        ResolvedClarifierOptions resolved,
        ClarifierApiContext context,
        CancellationToken ct)
    {
        var payload = resolved.ResolutionPayload ?? throw new ClarifierCliValidationException("Resolution payload was not resolved for the clarifier command.");
        return await _apiClient.ResolveAsync(context, payload, ct).ConfigureAwait(false);
    }

    private ResolvedClarifierOptions ResolveOptions(ClarifierCliOptions options)
    {
        // Settings resolve in a fixed order, and the first failure stops the rest: workspace,
        // task, API URL, token, output format, then the command's payload. The workspace must come
        // before the token because the provider is asked for a token for that workspace.
        ArgumentNullException.ThrowIfNull(options);

        var workspaceId = ResolveWorkspaceId(options);
        var taskId = ResolveTaskId(options);
        var apiBaseUri = ResolveApiBaseUri(options);
        string accessToken;
        try
        {
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new ClarifierCliValidationException(ex.Message);
        }
        var outputFormat = ResolveOutputFormat(options);

        // At most one of these is filled, chosen by the command; Get leaves all three null.
        ClarifierStartPayload? startPayload = null;
        ClarifierResponsePayload? responsePayload = null;
        ClarifierResolutionPayload? resolutionPayload = null;

        switch (options.Command)
        {
            case ClarifierCommand.Start:
                startPayload = BuildStartPayload(options);
                break;
            case ClarifierCommand.Respond:
                responsePayload = BuildResponsePayload(options);
                break;
            case ClarifierCommand.Resolve:
                resolutionPayload = BuildResolutionPayload(options);
                break;
            case ClarifierCommand.Get:
                break;
            default:
                throw new ClarifierCliValidationException("Unsupported clarifier command.");
        }

        return new ResolvedClarifierOptions
        {
            Command = options.Command,
            WorkspaceId = workspaceId,
            TaskId = taskId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            TaskExecutionId = options.TaskExecutionId,
            StartPayload = startPayload,
            ResponsePayload = responsePayload,
            ResolutionPayload = resolutionPayload
        };
    }

    private Guid ResolveWorkspaceId(ClarifierCliOptions options)
    {
        // An explicit option is already a Guid, so it wins without further checks. Configured text
        // counts only if it parses as a Guid; for example, a configured value of abc is treated as
        // missing and produces the required-value error.
        if (options.WorkspaceId is { } explicitWorkspace)
        {
            return explicitWorkspace;
        }

        var fromConfig = Normalize(_configuration["WORKSPACE__ID"]);
        if (Guid.TryParse(fromConfig, out var parsed))
        {
            return parsed;
        }

        throw new ClarifierCliValidationException(
            "WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    private Guid ResolveTaskId(ClarifierCliOptions options)
    {
        if (options.TaskId is { } explicitTask)
        {
            return explicitTask;
        }

        // Same rule as the workspace id: configured text that does not parse as a Guid is treated
        // as absent.
        var fromConfig = Normalize(_configuration["CLARIFIER__TASK__ID"]);
        if (Guid.TryParse(fromConfig, out var parsed))
        {
            return parsed;
        }

        throw new ClarifierCliValidationException(
            "TaskId is required. Supply --task-id or WELSATO__CLARIFIER__TASK__ID.");
    }

    /// <summary>
    /// The first usable absolute URI wins, in this order: the option, CLARIFIER__API__BASE_URL,
    /// API__BASE_URL, then the local default. A relative or malformed option is an error; such a
    /// configured value is passed over silently, and the next level is tried.
    /// </summary>
    private Uri ResolveApiBaseUri(ClarifierCliOptions options)
    {
        if (TryCreateUri(options.ApiBaseUrl, out var direct))
        {
            return direct;
        }

        // Reaching this point with non-blank text means the option was given but did not parse as
        // an absolute URI; api.local/v1 is one example, since it has no scheme. That case is
        // reported rather than falling back to configuration.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new ClarifierCliValidationException("--api-base-url must be an absolute URI.");
        }

        if (TryCreateUri(_configuration["CLARIFIER__API__BASE_URL"], out var configured))
        {
            return configured;
        }

        if (TryCreateUri(_configuration["API__BASE_URL"], out var root))
        {
            return root;
        }

        // The built-in literal is a well-formed absolute URL, so this branch returns whenever no
        // earlier source produced a usable value.
        if (Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var fallback))
        {
            return fallback;
        }

        throw new ClarifierCliValidationException("Unable to determine a valid API base URL.");
    }

    private ClarifierOutputFormat ResolveOutputFormat(ClarifierCliOptions options)
    {
        // Normalize turns blank text into null, so an option of spaces falls through to the next
        // source in the chain. Example: the option is null and CLARIFIER__OUTPUT__FORMAT is " JSON
        // ". That yields JSON, which is lower-cased to json and gives Json. With no source at all,
        // the null arm picks Table.
        var format = Normalize(options.OutputFormat)
                     ?? Normalize(_configuration["CLARIFIER__OUTPUT__FORMAT"])
                     ?? Normalize(_configuration["OUTPUT__FORMAT"]);

        return format?.ToLower(System.Globalization.CultureInfo.InvariantCulture) switch
        {
            "json" => ClarifierOutputFormat.Json,
            null or "table" => ClarifierOutputFormat.Table,
            _ => throw new ClarifierCliValidationException("Unsupported output format. Use 'table' or 'json'.")
        };
    }

    private static ClarifierStartPayload BuildStartPayload(ClarifierCliOptions options)
    {
        var summary = Normalize(options.Summary);
        var prompt = Normalize(options.Prompt);
        var channel = Normalize(options.Channel);
        var trigger = Normalize(options.Trigger);

        // Normalize has already mapped blank input to null, so each of these checks is effectively
        // an absence test. The four required fields are checked in order, and only the first
        // missing one is reported.
        if (string.IsNullOrWhiteSpace(summary))
        {
            throw new ClarifierCliValidationException("Summary is required when starting a clarifier.");
        }

        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new ClarifierCliValidationException("Prompt is required when starting a clarifier.");
        }

        if (string.IsNullOrWhiteSpace(channel))
        {
            throw new ClarifierCliValidationException("Channel is required when starting a clarifier.");
        }

        if (string.IsNullOrWhiteSpace(trigger))
        {
            throw new ClarifierCliValidationException("Trigger reason is required when starting a clarifier.");
        }

        // Optional strings become null when blank, while the metadata, evidence and question
        // collections are always created, even if empty.
        return new ClarifierStartPayload
        {
            TaskExecutionId = options.TaskExecutionId,
            Summary = summary,
            Prompt = prompt,
            Channel = channel,
            TriggerReason = trigger,
            ExternalReference = Normalize(options.ExternalReference),
            ExternalUrl = Normalize(options.ExternalUrl),
            Recipient = Normalize(options.Recipient),
            RequestedBy = Normalize(options.RequestedBy),
            RequestedByDisplayName = Normalize(options.RequestedByDisplayName),
            PromptMetadata = ToNormalizedDictionary(options.PromptMetadata),
            Evidence = ToNormalizedDictionary(options.Evidence),
            Questions = ToNormalizedList(options.Questions)
        };
    }

    private static ClarifierResponsePayload BuildResponsePayload(ClarifierCliOptions options)
    {
        var message = Normalize(options.ResponseMessage);
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ClarifierCliValidationException("Message is required when recording a clarifier response.");
        }

        // Only the message is mandatory. Responder details, channel and external reference are
        // trimmed, with blanks becoming null, and the received time is passed through unchanged.
        return new ClarifierResponsePayload
        {
            Responder = Normalize(options.Responder),
            ResponderDisplayName = Normalize(options.ResponderDisplayName),
            ResponderEmail = Normalize(options.ResponderEmail),
            Channel = Normalize(options.ResponseChannel),
            Message = message,
            ReceivedAt = options.ResponseReceivedAt,
            ExternalReference = Normalize(options.ResponseExternalReference),
            Metadata = ToNormalizedDictionary(options.ResponseMetadata)
        };
    }

    private static ClarifierResolutionPayload BuildResolutionPayload(ClarifierCliOptions options)
    {
        var outcome = Normalize(options.Outcome);
        if (string.IsNullOrWhiteSpace(outcome))
        {
            throw new ClarifierCliValidationException("Outcome is required when resolving a clarifier.");
        }

        ClarifierResolutionOutcome parsedOutcome;
        // Lower-casing with the invariant culture makes input such as COMPLETED map the same way
        // whatever the current culture is. Both spellings of cancelled reach the same value.
        switch (outcome.ToLower(System.Globalization.CultureInfo.InvariantCulture))
        {
            case "completed":
                parsedOutcome = ClarifierResolutionOutcome.Completed;
                break;
            case "escalated":
                parsedOutcome = ClarifierResolutionOutcome.Escalated;
                break;
            case "cancelled":
            case "canceled":
                parsedOutcome = ClarifierResolutionOutcome.Cancelled;
                break;
            default:
                // Any other name defined on the enum is accepted case-insensitively through
                // Enum.TryParse, which also accepts numeric text, so the error message lists only
                // the common choices.
                if (!Enum.TryParse(outcome, ignoreCase: true, out ClarifierResolutionOutcome parsedGeneric))
                {
                    throw new ClarifierCliValidationException("Unsupported resolution outcome. Use completed, escalated, or cancelled.");
                }
                parsedOutcome = parsedGeneric;
                break;
        }

        // FollowUpChannel falls back to the Channel option before trimming. As a result, a
        // follow-up channel made of spaces is not null, so it normalizes to null instead of taking
        // Channel.
        return new ClarifierResolutionPayload
        {
            Outcome = parsedOutcome,
            Notes = Normalize(options.ResolutionNotes),
            Actor = Normalize(options.Actor),
            ActorDisplayName = Normalize(options.ActorDisplayName),
            ActorEmail = Normalize(options.ActorEmail),
            OccurredAt = options.OccurredAt,
            FollowUpMessage = Normalize(options.FollowUpMessage),
            FollowUpChannel = Normalize(options.FollowUpChannel ?? options.Channel),
            Metadata = ToNormalizedDictionary(options.ResolutionMetadata)
        };
    }

    /// <summary>
    /// Keys are trimmed and compared ignoring case, and entries whose key or value is blank are
    /// dropped. Example: the entries " Env " to a, env to b, and x to a blank value produce a
    /// single env entry holding b, because the later duplicate overwrites the earlier value and x
    /// is skipped.
    /// </summary>
    private static Dictionary<string, string?> ToNormalizedDictionary(IDictionary<string, string?>? source)
    {
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        if (source is null)
        {
            return result;
        }

        foreach (var kvp in source)
        {
            var key = Normalize(kvp.Key);
            if (key is null)
            {
                continue;
            }

            var value = Normalize(kvp.Value);
            if (value is null)
            {
                continue;
            }

            result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// Blank entries are removed and the rest are trimmed, keeping their order and any duplicates;
    /// a null source yields an empty list.
    /// </summary>
    private static List<string> ToNormalizedList(IEnumerable<string> source)
    {
        var result = new List<string>();
        if (source is null)
        {
            return result;
        }

        foreach (var entry in source)
        {
            var normalized = Normalize(entry);
            if (normalized is not null)
            {
                result.Add(normalized);
            }
        }

        return result;
    }

    /// <summary>
    /// Blank text and text that is not an absolute URI both return false with uri left null.
    /// ResolveApiBaseUri then decides whether that is an error or a reason to try the next source.
    /// </summary>
    private static bool TryCreateUri(string? value, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        var candidate = Normalize(value);
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    /// <summary>
    /// Every text input passes through here, so whitespace-only text and null are handled the same
    /// way; for example, "  table " becomes table and "   " becomes null.
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// ExecuteAsync stores these values as int in ClarifierCliResult.ExitCode, so changing a number
    /// changes the exit code the caller receives.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }
}
