/*
 * Turns parsed review options into one call against the review API and returns a result object
 * with an exit code. ExecuteAsync first resolves every option in ResolveOptions, filling gaps from
 * configuration and the token provider. It then builds the API context and dispatches on the
 * command to the list, get or shared decision path. Approve, request-changes and reject differ
 * only in the client method passed as a delegate and in the success message. Failures are turned
 * into results instead of being rethrown: validation problems give exit code 1, request failures
 * 2, and cancellation or anything else 3. Only successful results carry ResolvedOptions, and the
 * formatter uses that to choose between table and JSON output.
 */
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Coordinates execution of marketplace review commands.
/// </summary>
public sealed class MarketplaceReviewCommandHandler
{
    /// <summary>
    /// Read only as a fallback source for the workspace id and the API base URL when the options
    /// leave them out.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly IMarketplaceReviewApiClient _apiClient;
    /// <summary>
    /// Called once per execution, after every other option has been checked.
    /// </summary>
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<MarketplaceReviewCommandHandler> _logger;

    public MarketplaceReviewCommandHandler(
        IConfiguration configuration,
        IMarketplaceReviewApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<MarketplaceReviewCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    public async Task<MarketplaceReviewCommandResult> ExecuteAsync(MarketplaceReviewCliOptions options, CancellationToken ct)
    {
        try
        {
            // Resolution runs inside the try, so its validation exceptions become exit code 1
            // instead of escaping; a command value that matches none of the five arms below is
            // reported the same way.
            var resolved = ResolveOptions(options);
            var apiContext = new MarketplaceReviewApiContext(resolved.WorkspaceId, resolved.ApiBaseUri, resolved.AccessToken);

            return resolved.Command switch
            {
                MarketplaceReviewCommand.List => await ExecuteListAsync(resolved, apiContext, ct).ConfigureAwait(false),
                MarketplaceReviewCommand.Get => await ExecuteGetAsync(resolved, apiContext, ct).ConfigureAwait(false),
                MarketplaceReviewCommand.Approve => await ExecuteDecisionAsync(resolved, apiContext, _apiClient.ApproveAsync, "Review approved.", ct).ConfigureAwait(false),
                MarketplaceReviewCommand.RequestChanges => await ExecuteDecisionAsync(resolved, apiContext, _apiClient.RequestChangesAsync, "Changes requested.", ct).ConfigureAwait(false),
                MarketplaceReviewCommand.Reject => await ExecuteDecisionAsync(resolved, apiContext, _apiClient.RejectAsync, "Review rejected.", ct).ConfigureAwait(false),
                _ => throw new MarketplaceReviewCliValidationException("Unsupported marketplace review command.")
            };
        }
        catch (MarketplaceReviewCliValidationException ex)
        {
            // Failure results leave ResolvedOptions unset, so Format prints only ErrorMessage,
            // whatever --output asked for.
            return new MarketplaceReviewCommandResult { ExitCode = (int)ExitCode.ValidationError, ErrorMessage = ex.Message };
        }
        catch (MarketplaceReviewCliRequestException ex)
        {
            return new MarketplaceReviewCommandResult { ExitCode = (int)ExitCode.RequestFailed, ErrorMessage = ex.Message, ErrorDetail = ex.Detail };
        }
        catch (OperationCanceledException)
        {
            // Cancellation shares exit code 3 with unexpected errors but is not logged.
            return new MarketplaceReviewCommandResult { ExitCode = (int)ExitCode.UnexpectedError, ErrorMessage = "Marketplace review command cancelled." };
        }
        catch (Exception ex)
        {
            // Only this branch logs; the other branches report through the result alone.
            _logger.LogError(ex, "Unexpected error executing marketplace review command.");
            return new MarketplaceReviewCommandResult { ExitCode = (int)ExitCode.UnexpectedError, ErrorMessage = "Unexpected error: " + ex.Message };
        }
    }

    private async Task<MarketplaceReviewCommandResult> ExecuteListAsync(ResolvedMarketplaceReviewOptions resolved, MarketplaceReviewApiContext context, CancellationToken ct)
    {
        // An empty list still counts as success; the message set below is what the table formatter
        // prints in place of an empty table.
        IReadOnlyList<MarketplaceListingReviewCliDto> reviews = await _apiClient.ListAsync(context, resolved.Status, ct).ConfigureAwait(false);

        return new MarketplaceReviewCommandResult
        {
            ExitCode = (int)ExitCode.Success,
            ResolvedOptions = resolved,
            Reviews = reviews,
            Message = reviews.Count == 0 ? "No reviews found." : null
        };
    }

    private async Task<MarketplaceReviewCommandResult> ExecuteGetAsync(ResolvedMarketplaceReviewOptions resolved, MarketplaceReviewApiContext context, CancellationToken ct)
    {
        // ResolveReviewId has already raised a validation error for non-list commands without an
        // id; a throw from here would land in the generic catch as exit code 3, not 1.
        Guid reviewId = resolved.ReviewId ?? throw new InvalidOperationException("ReviewId must be resolved.");
        MarketplaceListingReviewCliDto dto = await _apiClient.GetAsync(context, reviewId, ct).ConfigureAwait(false);

        return new MarketplaceReviewCommandResult
        {
            ExitCode = (int)ExitCode.Success,
            ResolvedOptions = resolved,
            Review = dto
        };
    }

    /// <summary>
    /// Static because everything it needs arrives as arguments: the client method to call is passed
    /// in as action, so the three decision commands share one path.
    /// </summary>
    private static async Task<MarketplaceReviewCommandResult> ExecuteDecisionAsync(
        ResolvedMarketplaceReviewOptions resolved,
        MarketplaceReviewApiContext context,
        Func<MarketplaceReviewApiContext, Guid, MarketplaceReviewDecisionPayload, CancellationToken, Task<MarketplaceListingReviewCliDto>> action,
        string successMessage,
        CancellationToken ct)
    {
        Guid reviewId = resolved.ReviewId ?? throw new InvalidOperationException("ReviewId must be resolved.");
        // Notes is null when the user gave none or only whitespace; the payload is built either
        // way.
        var payload = new MarketplaceReviewDecisionPayload(resolved.Notes);
        MarketplaceListingReviewCliDto dto = await action(context, reviewId, payload, ct).ConfigureAwait(false);

        return new MarketplaceReviewCommandResult
        {
            ExitCode = (int)ExitCode.Success,
            Message = successMessage,
            Review = dto,
            ResolvedOptions = resolved
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: workspace id, base URL, output
    /// format, status, review id, notes, then the token. A bad --output is therefore reported
    /// before any token lookup, and the token step can use the already resolved workspace id.
    /// </summary>
    private ResolvedMarketplaceReviewOptions ResolveOptions(MarketplaceReviewCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        MarketplaceReviewCommand command = options.Command;
        Guid workspaceId = ResolveWorkspaceId(options);
        Uri apiBaseUri = ResolveApiBaseUri(options);
        MarketplaceReviewOutputFormat outputFormat = ResolveOutputFormat(options.OutputFormat);
        string? status = ResolveStatus(command, options.Status);
        Guid? reviewId = ResolveReviewId(command, options.ReviewId);
        string? notes = ResolveNotes(command, options.Notes);
        string accessToken;

        try
        {
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            // Re-raised as a validation error, so a missing or bad token configuration gives exit
            // code 1 with the provider's message.
            throw new MarketplaceReviewCliValidationException(ex.Message);
        }

        return new ResolvedMarketplaceReviewOptions
        {
            Command = command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            Status = status,
            ReviewId = reviewId,
            Notes = notes
        };
    }

    private Guid ResolveWorkspaceId(MarketplaceReviewCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        // The first key that is present wins even if it can't be parsed: when WORKSPACE__ID holds
        // a non-GUID, the second key is not consulted and the error below is thrown.
        string? configured = _configuration["WORKSPACE__ID"] ?? _configuration["WelsaTo__Workspace__Id"];
        if (!string.IsNullOrWhiteSpace(configured) && Guid.TryParse(configured, out Guid parsed))
        {
            return parsed;
        }

        throw new MarketplaceReviewCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    /// <summary>
    /// An option value that is not an absolute URI is an error; without one, configuration is
    /// tried. The last fallback is a fixed local address.
    /// </summary>
    private Uri ResolveApiBaseUri(MarketplaceReviewCliOptions options)
    {
        // The value is trimmed before parsing, so surrounding spaces in the option are accepted.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out Uri? fromOption))
        {
            return fromOption;
        }

        // Reached only when the option has text that failed absolute-URI parsing, such as api/v1.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new MarketplaceReviewCliValidationException("--api-base-url must be an absolute URI.");
        }

        string? configured = _configuration["API__BASE_URL"] ?? _configuration["WelsaTo__Api__BaseUrl"];
        // Unlike the option, a configured value that is not an absolute URI is passed over without
        // an error, and the local default is used.
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out Uri? parsed))
        {
            return parsed;
        }

        return new Uri("https://localhost:5001", UriKind.Absolute);
    }

    private static MarketplaceReviewOutputFormat ResolveOutputFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return MarketplaceReviewOutputFormat.Table;
        }

        // Input is trimmed and lower-cased, so " JSON " selects Json; the error message still
        // quotes the value as given.
        return format.Trim().ToLowerInvariant() switch
        {
            "json" => MarketplaceReviewOutputFormat.Json,
            "table" => MarketplaceReviewOutputFormat.Table,
            _ => throw new MarketplaceReviewCliValidationException($"Output format '{format}' is not supported. Use 'table' or 'json'.")
        };
    }

    private static string? ResolveStatus(MarketplaceReviewCommand command, string? status)
    {
        // Status applies to list only; a --status given with any other command is dropped here
        // without error.
        if (command != MarketplaceReviewCommand.List)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(status))
        {
            return null;
        }

        string trimmed = status.Trim();
        // Matching ignores case, but only the changes-requested spellings are rewritten:
        // "changes-requested" and "CHANGESREQUESTED" both become "ChangesRequested", while
        // "Pending" or "REJECTED" pass through in the casing that was typed.
        return trimmed.ToLowerInvariant() switch
        {
            "pending" or "approved" or "changesrequested" or "changes-requested" or "rejected" =>
                trimmed.Replace("changes-requested", "ChangesRequested", StringComparison.OrdinalIgnoreCase)
                       .Replace("changesrequested", "ChangesRequested", StringComparison.OrdinalIgnoreCase),
            _ => throw new MarketplaceReviewCliValidationException($"Status '{status}' is not supported. Use pending, approved, changes-requested, or rejected.")
        };
    }

    private static Guid? ResolveReviewId(MarketplaceReviewCommand command, Guid? reviewId)
    {
        // A review id given to list is discarded, not rejected.
        if (command == MarketplaceReviewCommand.List)
        {
            return null;
        }

        if (reviewId.HasValue)
        {
            return reviewId.Value;
        }

        throw new MarketplaceReviewCliValidationException("ReviewId is required for get, approve, request-changes, or reject commands.");
    }

    private static string? ResolveNotes(MarketplaceReviewCommand command, string? notes)
    {
        // Notes are kept only for approve, request-changes and reject; whitespace-only notes count
        // as none.
        if (command == MarketplaceReviewCommand.List || command == MarketplaceReviewCommand.Get)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(notes))
        {
            return notes.Trim();
        }

        return null;
    }

    /// <summary>
    /// The exit codes that ExecuteAsync sets, by name.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        /// <summary>
        /// Also returned for cancellation, so a caller can't tell the two apart by the exit code
        /// alone.
        /// </summary>
        UnexpectedError = 3
    }
}
