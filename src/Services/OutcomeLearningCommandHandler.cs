/*
 * Turns parsed outcome-learning options into one API call and a result object with an exit code.
 * ExecuteAsync first fills gaps in the options from configuration, the token provider and built-in
 * defaults. It then builds one API context from the workspace, base URI and token and dispatches
 * on the command. List queries proposals, while approve, reject and expire share one transition
 * path that differs only in the client method it calls. Failures are caught at the top and turned
 * into a result with an error message, so callers branch on ExitCode rather than on exceptions.
 */
namespace WelsaTo.Cli.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Coordinates option resolution and API interactions for outcome learning CLI commands.
/// </summary>
public class OutcomeLearningCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly IOutcomeLearningApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<OutcomeLearningCommandHandler> _logger;

    public OutcomeLearningCommandHandler(
        IConfiguration configuration,
        IOutcomeLearningApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<OutcomeLearningCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    public async Task<OutcomeLearningCommandResult> ExecuteAsync(
        OutcomeLearningCliOptions options,
        CancellationToken ct)
    {
        try
        {
            // Resolution runs inside the try so that its validation errors, including rewrapped
            // token configuration errors, become exit code 1 rather than escaping. A null options
            // argument raises ArgumentNullException, which lands in the general catch with exit
            // code 3.
            var resolved = ResolveOptions(options);
            var apiContext = new OutcomeLearningApiContext(
                resolved.WorkspaceId,
                resolved.ApiBaseUri,
                resolved.AccessToken);

            // Each transition passes a lambda that picks the client method. ProposalId!.Value
            // cannot fail here because ResolveProposalId already throws for any non-list command
            // without an id, and an unknown command falls to the default arm and is reported as a
            // validation error.
            return resolved.Command switch
            {
                OutcomeLearningCommand.List =>
                    await ExecuteListAsync(resolved, apiContext, ct).ConfigureAwait(false),
                OutcomeLearningCommand.Approve =>
                    await ExecuteTransitionAsync(
                            resolved,
                            apiContext,
                            (context, payload, token) => _apiClient.ApproveAsync(
                                context,
                                resolved.ProposalId!.Value,
                                payload,
                                token),
                            "Proposal approved.",
                            ct)
                        .ConfigureAwait(false),
                OutcomeLearningCommand.Reject =>
                    await ExecuteTransitionAsync(
                            resolved,
                            apiContext,
                            (context, payload, token) => _apiClient.RejectAsync(
                                context,
                                resolved.ProposalId!.Value,
                                payload,
                                token),
                            "Proposal rejected.",
                            ct)
                        .ConfigureAwait(false),
                OutcomeLearningCommand.Expire =>
                    await ExecuteTransitionAsync(
                            resolved,
                            apiContext,
                            (context, payload, token) => _apiClient.ExpireAsync(
                                context,
                                resolved.ProposalId!.Value,
                                payload,
                                token),
                            "Proposal expired.",
                            ct)
                        .ConfigureAwait(false),
                _ => throw new OutcomeLearningCliValidationException("Unsupported outcome learning command."),
            };
        }
        catch (OutcomeLearningCliValidationException validationEx)
        {
            // Failure results carry no ResolvedOptions, so the formatter prints the plain message
            // even when JSON output was requested.
            return new OutcomeLearningCommandResult
            {
                ExitCode = (int)OutcomeLearningCommandHandler.ExitCode.ValidationError,
                ErrorMessage = validationEx.Message,
            };
        }
        catch (OutcomeLearningCliRequestException requestEx)
        {
            // Request failures keep the client's extra detail alongside the message for display.
            return new OutcomeLearningCommandResult
            {
                ExitCode = (int)OutcomeLearningCommandHandler.ExitCode.RequestFailed,
                ErrorMessage = requestEx.Message,
                ErrorDetail = requestEx.Detail,
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported with the same exit code as unexpected errors but is not
            // logged.
            return new OutcomeLearningCommandResult
            {
                ExitCode = (int)OutcomeLearningCommandHandler.ExitCode.UnexpectedError,
                ErrorMessage = "Outcome learning command cancelled.",
            };
        }
        catch (Exception ex)
        {
            // Only this branch logs; the other handled cases are expected outcomes reported
            // through the result alone.
            _logger.LogError(ex, "Unexpected error executing outcome learning command.");
            return new OutcomeLearningCommandResult
            {
                ExitCode = (int)OutcomeLearningCommandHandler.ExitCode.UnexpectedError,
                ErrorMessage = $"Unexpected error: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Returns the proposals as received, along with the resolved options so that the formatter can
    /// pick the layout. The message is set only for an empty list and left null otherwise, because
    /// the listing itself is the output.
    /// </summary>
    private async Task<OutcomeLearningCommandResult> ExecuteListAsync(
        ResolvedOutcomeLearningOptions resolved,
        OutcomeLearningApiContext context,
        CancellationToken ct)
    {
        var proposals = await _apiClient
            .ListAsync(context, resolved.Status, ct)
            .ConfigureAwait(false);

        return new OutcomeLearningCommandResult
        {
            ExitCode = (int)OutcomeLearningCommandHandler.ExitCode.Success,
            Proposals = proposals,
            ResolvedOptions = resolved,
            Message = proposals.Count == 0
                ? "No proposals found."
                : null,
        };
    }

    /// <summary>
    /// Shared by approve, reject and expire: the reason, already trimmed or null, is wrapped in a
    /// decision payload, the supplied delegate sends it, and the returned proposal is reported with
    /// the fixed success message.
    /// </summary>
    private static async Task<OutcomeLearningCommandResult> ExecuteTransitionAsync(
        ResolvedOutcomeLearningOptions resolved,
        OutcomeLearningApiContext context,
        Func<OutcomeLearningApiContext, OutcomeLearningProposalDecisionPayload, CancellationToken, Task<OutcomeLearningProposalCliDto>> action,
        string successMessage,
        CancellationToken ct)
    {
        var payload = new OutcomeLearningProposalDecisionPayload(resolved.Reason);

        var updated = await action(context, payload, ct).ConfigureAwait(false);

        return new OutcomeLearningCommandResult
        {
            ExitCode = (int)OutcomeLearningCommandHandler.ExitCode.Success,
            Message = successMessage,
            UpdatedProposal = updated,
            ResolvedOptions = resolved,
        };
    }

    /// <summary>
    /// Resolves each setting in turn and the access token last, because the token provider needs
    /// the resolved workspace id. The first validation failure throws and stops resolution at that
    /// step.
    /// </summary>
    private ResolvedOutcomeLearningOptions ResolveOptions(OutcomeLearningCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var command = options.Command;
        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);
        var outputFormat = ResolveOutputFormat(options.OutputFormat);
        var status = ResolveStatus(command, options.Status);
        var proposalId = ResolveProposalId(command, options.ProposalId);
        // A blank reason becomes null so that no empty reason is sent; otherwise surrounding
        // whitespace is removed.
        var reason = string.IsNullOrWhiteSpace(options.Reason) ? null : options.Reason.Trim();

        string accessToken;

        try
        {
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            // Rethrown as a validation error so that a missing or bad token setting yields exit
            // code 1 instead of the unexpected-error path.
            throw new OutcomeLearningCliValidationException(ex.Message);
        }

        return new ResolvedOutcomeLearningOptions
        {
            Command = command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            Status = status,
            ProposalId = proposalId,
            Reason = reason,
        };
    }

    /// <summary>
    /// Precedence is an explicit command-line GUID first, then a parsed configuration value;
    /// otherwise the command fails with a validation error.
    /// </summary>
    private Guid ResolveWorkspaceId(OutcomeLearningCliOptions options)
    {
        if (options.WorkspaceId is { } explicitWorkspace)
        {
            return explicitWorkspace;
        }

        // The second key is read only when the first is absent. If the first exists but is blank
        // or not a GUID, the second is never consulted and resolution fails.
        var configured = _configuration["WORKSPACE__ID"]
                          ?? _configuration["WelsaTo__Workspace__Id"];

        if (!string.IsNullOrWhiteSpace(configured) && Guid.TryParse(configured, out var parsed))
        {
            return parsed;
        }

        throw new OutcomeLearningCliValidationException(
            "WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    /// <summary>
    /// An explicit --api-base-url must parse as absolute after trimming or the command fails,
    /// whereas an unusable configured value is silently skipped.
    /// </summary>
    private Uri ResolveApiBaseUri(OutcomeLearningCliOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) &&
            Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var providedUri))
        {
            return providedUri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new OutcomeLearningCliValidationException("--api-base-url must be an absolute URI.");
        }

        // Same precedence as the workspace id: the second key is consulted only when the first is
        // missing entirely.
        var configured = _configuration["API__BASE_URL"]
                          ?? _configuration["WelsaTo__Api__BaseUrl"];

        if (!string.IsNullOrWhiteSpace(configured) &&
            Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configuredUri))
        {
            return configuredUri;
        }

        // Fallback used when neither the option nor configuration gives a usable absolute URI.
        return new Uri("https://localhost:5001", UriKind.Absolute);
    }

    /// <summary>
    /// Matching is case-insensitive after trimming, so " JSON " selects Json; a blank or null value
    /// means table.
    /// </summary>
    private static OutcomeLearningOutputFormat ResolveOutputFormat(string format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return OutcomeLearningOutputFormat.Table;
        }

        return format.Trim().ToLowerInvariant() switch
        {
            "json" => OutcomeLearningOutputFormat.Json,
            "table" => OutcomeLearningOutputFormat.Table,
            _ => throw new OutcomeLearningCliValidationException($"Output format '{format}' is not supported. Use 'table' or 'json'."),
        };
    }

    /// <summary>
    /// Status matters only for list; for the other commands any supplied status is dropped rather
    /// than validated.
    /// </summary>
    private static string? ResolveStatus(OutcomeLearningCommand command, string? status)
    {
        if (command != OutcomeLearningCommand.List || string.IsNullOrWhiteSpace(status))
        {
            return null;
        }

        var trimmed = status.Trim();

        // The check ignores case, but the trimmed value keeps its original casing, so " Pending "
        // is passed to the API as "Pending".
        return trimmed.ToLower(CultureInfo.InvariantCulture) switch
        {
            "pending" or "approved" or "rejected" or "expired" or "superseded" => trimmed,
            _ => throw new OutcomeLearningCliValidationException(
                $"Status '{status}' is not supported. Use pending, approved, rejected, superseded, or expired."),
        };
    }

    /// <summary>
    /// List never uses a proposal id, so an id supplied with list is discarded; the transitions
    /// require one.
    /// </summary>
    private static Guid? ResolveProposalId(OutcomeLearningCommand command, Guid? proposalId)
    {
        if (command == OutcomeLearningCommand.List)
        {
            return null;
        }

        if (proposalId is { } value)
        {
            return value;
        }

        throw new OutcomeLearningCliValidationException("ProposalId is required for approve, reject, or expire commands.");
    }

    /// <summary>
    /// Process exit codes; results store them as int.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3,
    }
}
