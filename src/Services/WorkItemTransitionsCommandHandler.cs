/*
 * Turns parsed work item transition options into an API call and an exit code. ExecuteAsync first
 * runs ResolveOptions, which re-checks the required fields and picks the workspace id, API base
 * URI and output format from the options, from configuration or from a fixed localhost default. It
 * also gets a token from WorkspaceAccessTokenProvider. The resolved values go into a context for
 * IWorkItemTransitionsApiClient, which either lists transitions or applies one. Each failure is
 * caught and mapped to an ExitCode with a message, so callers get a result object instead of an
 * exception.
 */
using System;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents a workitems transitions command handler.
/// </summary>
public sealed class WorkItemTransitionsCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly IWorkItemTransitionsApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<WorkItemTransitionsCommandHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkItemTransitionsCommandHandler"/> class.
    /// </summary>
    /// <param name="configuration">The configuration.</param>
    /// <param name="apiClient">The api client.</param>
    /// <param name="tokenProvider">The token provider.</param>
    /// <param name="logger">The logger.</param>
    public WorkItemTransitionsCommandHandler(
        IConfiguration configuration,
        IWorkItemTransitionsApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<WorkItemTransitionsCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// Executes the async operation.
    /// </summary>
    /// <param name="options">The options.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task containing the result.</returns>
    public async Task<WorkItemTransitionsCliResult> ExecuteAsync(WorkItemTransitionsCliOptions options, CancellationToken cancellationToken)
    {
        // The catch blocks map failures to exit codes: validation problems give 1, request
        // failures give 2 along with the exception's detail, and anything else gives 3 after it is
        // logged. Only success results carry ResolvedOptions, and
        // WorkItemTransitionsFormatter.Format returns an empty string when that is null, so error
        // output has to come from ErrorMessage.
        try
        {
            var resolved = ResolveOptions(options);
            var context = new WorkItemTransitionsApiContext
            {
                ApiBaseUri = resolved.ApiBaseUri,
                AccessToken = resolved.AccessToken,
                ProjectKey = resolved.ProjectKey,
                WorkItemId = resolved.WorkItemId
            };

            // Any command other than List falls through to apply, so the enum value alone picks
            // which API call is made.
            if (resolved.Command == WorkItemTransitionsCommand.List)
            {
                var transitions = await _apiClient.ListTransitionsAsync(context, cancellationToken).ConfigureAwait(false);
                return new WorkItemTransitionsCliResult { ExitCode = (int)ExitCode.Success, ResolvedOptions = resolved, Transitions = transitions };
            }

            // For apply, ResolveOptions has already rejected a blank transition, so the
            // empty-string fallback only keeps the property non-null.
            var request = new WorkItemTransitionApplyRequest
            {
                Transition = resolved.TransitionIdOrName ?? string.Empty,
                Comment = resolved.Comment
            };

            var response = await _apiClient.ApplyTransitionAsync(context, request, cancellationToken).ConfigureAwait(false);
            // Only Status is kept from the apply response, and Transitions is left unset for
            // apply.
            return new WorkItemTransitionsCliResult { ExitCode = (int)ExitCode.Success, ResolvedOptions = resolved, UpdatedStatus = response.Status };
        }
        catch (WorkItemTransitionsCliValidationException ex)
        {
            return new WorkItemTransitionsCliResult { ExitCode = (int)ExitCode.ValidationError, ErrorMessage = ex.Message };
        }
        catch (WorkItemTransitionsCliRequestException ex)
        {
            return new WorkItemTransitionsCliResult { ExitCode = (int)ExitCode.RequestFailed, ErrorMessage = ex.Message, ErrorDetail = ex.Detail };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while executing work item transitions command.");
            return new WorkItemTransitionsCliResult { ExitCode = (int)ExitCode.UnexpectedError, ErrorMessage = "Unexpected error: " + ex.Message };
        }
    }

    /// <summary>
    /// Repeats the parser's required-field checks because ExecuteAsync can be given options built
    /// elsewhere. The workspace id is resolved before the token because the token provider needs it
    /// when it generates a token from RBAC settings. Token configuration errors are rethrown as
    /// validation errors, so they map to exit code 1 instead of 3.
    /// </summary>
    private ResolvedWorkItemTransitionsOptions ResolveOptions(WorkItemTransitionsCliOptions options)
    {
        // A null options object raises ArgumentNullException, which ExecuteAsync reports as an
        // unexpected error (exit code 3), not as a validation error.
        if (options == null) throw new ArgumentNullException(nameof(options));

        if (string.IsNullOrWhiteSpace(options.ProjectKey))
        {
            throw new WorkItemTransitionsCliValidationException("Project key is required.");
        }

        if (string.IsNullOrWhiteSpace(options.WorkItemId))
        {
            throw new WorkItemTransitionsCliValidationException("Work item id is required.");
        }

        if (options.Command == WorkItemTransitionsCommand.Apply && string.IsNullOrWhiteSpace(options.TransitionIdOrName))
        {
            throw new WorkItemTransitionsCliValidationException("Transition id or name is required for apply.");
        }

        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);
        string accessToken;

        try
        {
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new WorkItemTransitionsCliValidationException(ex.Message);
        }

        // The parser accepts any --output text, so this is where a value such as "xml" is
        // rejected.
        var outputFormat = ResolveOutputFormat(options);

        // Keys and the transition are trimmed, while the comment passes through unchanged,
        // including any surrounding spaces.
        return new ResolvedWorkItemTransitionsOptions
        {
            Command = options.Command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            ProjectKey = options.ProjectKey.Trim(),
            WorkItemId = options.WorkItemId.Trim(),
            TransitionIdOrName = options.TransitionIdOrName?.Trim(),
            Comment = options.Comment,
            OutputFormat = outputFormat
        };
    }

    /// <summary>
    /// The --workspace-id value takes precedence over the WORKSPACE__ID configuration key. A
    /// missing or non-GUID configured value ends in a validation error.
    /// </summary>
    private Guid ResolveWorkspaceId(WorkItemTransitionsCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        // The key has no prefix, so the error below names WELSATO__WORKSPACE__ID, which
        // assumes the configuration strips that prefix from environment variables.
        var configured = _configuration["WORKSPACE__ID"];
        if (Guid.TryParse(configured, out var parsed))
        {
            return parsed;
        }

        throw new WorkItemTransitionsCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    /// <summary>
    /// Falls back to a fixed localhost address when neither the option nor API__BASE_URL yields an
    /// absolute URI. A bad configured value is passed over without error, unlike a bad explicit
    /// one.
    /// </summary>
    private Uri ResolveApiBaseUri(WorkItemTransitionsCliOptions options)
    {
        // An explicit URL that is not absolute fails; without one, configuration is tried next.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var explicitUri))
        {
            return explicitUri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new WorkItemTransitionsCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var parsed))
        {
            return parsed;
        }

        if (!Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var fallback))
        {
            throw new WorkItemTransitionsCliValidationException("Unable to determine a valid API base URL.");
        }

        return fallback;
    }

    /// <summary>
    /// A blank value defaults to "table". Otherwise the value is trimmed and lowercased, so " JSON
    /// " becomes "json", and anything other than table or json is a validation error.
    /// </summary>
    private static string ResolveOutputFormat(WorkItemTransitionsCliOptions options)
    {
        var format = string.IsNullOrWhiteSpace(options.OutputFormat) ? "table" : options.OutputFormat.Trim().ToLowerInvariant();
        if (format != "table" && format != "json")
        {
            throw new WorkItemTransitionsCliValidationException("--output must be table or json.");
        }

        return format;
    }

    /// <summary>
    /// Defines the exit codes returned by the command.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>The command succeeded.</summary>
        Success = 0,

        /// <summary>The supplied options were invalid.</summary>
        ValidationError = 1,

        /// <summary>The API request failed.</summary>
        RequestFailed = 2,

        /// <summary>An unexpected error occurred.</summary>
        UnexpectedError = 3
    }
}
