/*
 * Runs the feedback submit command: it merges parsed CLI options with configuration values and the
 * workspace token provider into a ResolvedFeedbackOptions. From that it builds a submission DTO,
 * sends it through the injected API client and reports the outcome as a FeedbackCliResult with a
 * numeric exit code. For each setting, a non-blank CLI value wins, then a configuration key, then
 * a default or a validation error. ResolveOptions finishes before anything is sent, so a missing
 * or malformed setting stops the command before any request is made. Failures are returned as
 * result values rather than thrown.
 */
using WelsaTo.Cli.Models;
using WelsaTo.Core.Enums;
using WelsaTo.Core.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Handles orchestration of the feedback CLI command by resolving options, persisting feedback, and submitting to the API when configured.
/// </summary>
public class FeedbackCommandHandler
{
    private readonly IConfiguration configuration;
    private readonly IFeedbackApiClient apiClient;
    private readonly WorkspaceAccessTokenProvider tokenProvider;
    private readonly ILogger<FeedbackCommandHandler> logger;
    /// <summary>
    /// Supplies the SubmittedAt timestamp. The constructor falls back to the system clock, and
    /// tests can pass a fixed TimeProvider to get stable values.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="FeedbackCommandHandler"/> class.
    /// </summary>
    /// <param name="configuration">Application configuration.</param>
    /// <param name="apiClient">Feedback API client.</param>
    /// <param name="tokenProvider">Workspace access token provider.</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="timeProvider">Optional time provider override.</param>
    public FeedbackCommandHandler(
        IConfiguration configuration,
        IFeedbackApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<FeedbackCommandHandler> logger,
        TimeProvider? timeProvider = null)
    {
        this.configuration = configuration;
        this.apiClient = apiClient;
        this.tokenProvider = tokenProvider;
        this.logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Executes the feedback CLI command.
    /// </summary>
    /// <param name="options">Parsed CLI options.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Feedback CLI result.</returns>
    public async Task<FeedbackCliResult> ExecuteAsync(FeedbackCliOptions options, CancellationToken ct)
    {
        try
        {
            var resolved = ResolveOptions(options);
            // The domain Feedback record gets a fresh id, the resolved timestamp and the Cli
            // source. It is only returned in the result; the API receives the DTO below, which
            // carries none of those three values.
            var feedback = new Core.Models.Feedback(
                Guid.NewGuid(),
                resolved.TaskId,
                resolved.ExecutionType,
                resolved.AgentName,
                resolved.IsHelpful,
                resolved.Comment,
                resolved.SubmittedAt,
                AgentFeedbackSource.Cli,
                resolved.SuggestedAgent,
                resolved.Category,
                resolved.PromptId,
                resolved.PromptVersion,
                resolved.Feature);

            var submission = new FeedbackSubmissionDto(
                resolved.TaskId,
                resolved.ExecutionType,
                resolved.AgentName,
                resolved.IsHelpful,
                resolved.Comment,
                resolved.SuggestedAgent,
                resolved.Category,
                resolved.PromptId,
                resolved.PromptVersion,
                resolved.Feature);

            var apiRequest = new FeedbackApiRequest(
                resolved.ApiBaseUri,
                resolved.WorkspaceId,
                resolved.AccessToken,
                submission);

            // A non-success HTTP response surfaces as FeedbackCliRequestException, so the success
            // result is built only after this call completes without throwing.
            await apiClient.SubmitAsync(apiRequest, ct).ConfigureAwait(false);

            return new FeedbackCliResult
            {
                ExitCode = (int)ExitCode.Success,
                Feedback = feedback,
                ResolvedOptions = resolved
            };
        }
        catch (FeedbackCliValidationException ex)
        {
            // Missing or malformed settings map to exit code 1 without logging. This includes
            // token-provider configuration failures rewrapped in ResolveOptions.
            return new FeedbackCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (FeedbackCliRequestException ex)
        {
            // HTTP failures map to exit code 2 and keep the response body as ErrorDetail next to
            // the status message.
            return new FeedbackCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation through ct ends here. So does an HttpClient timeout, because it
            // surfaces as TaskCanceledException, a subclass of OperationCanceledException.
            return new FeedbackCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Feedback submission cancelled."
            };
        }
        catch (Exception ex)
        {
            // Anything else is logged and reported as exit code 3 with the exception message. This
            // includes the ArgumentNullException thrown when options is null.
            logger.LogError(ex, "Unexpected error executing feedback CLI command.");
            return new FeedbackCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = $"Unexpected error: {ex.Message}"
            };
        }
    }

    private ResolvedFeedbackOptions ResolveOptions(FeedbackCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The order of these calls decides which error the user sees first. Workspace, task,
        // agent, execution type and helpful flag are checked before the optional strings, the base
        // URL and the token.
        var workspaceId = ResolveWorkspaceId(options);
        var taskId = ResolveTaskId(options);
        var agentName = ResolveAgentName(options);
        var executionType = ResolveExecutionType(options);
        var isHelpful = ResolveHelpfulFlag(options);
        // Configuration keys lack the "WELSATO__" prefix named in the error messages, which
        // implies configuration is loaded with that prefix stripped.
        var comment = ResolveOptionalString(options.Comment, configuration["FEEDBACK__COMMENT"]);
        var suggestedAgent = ResolveOptionalString(options.SuggestedAgent, configuration["FEEDBACK__SUGGESTED_AGENT"]);
        var category = ResolveOptionalString(options.Category, configuration["FEEDBACK__CATEGORY"]);
        var promptId = ResolveOptionalString(options.PromptId, configuration["FEEDBACK__PROMPT__ID"]);
        var promptVersion = ResolveOptionalString(options.PromptVersion, configuration["FEEDBACK__PROMPT__VERSION"]);
        var feature = ResolveOptionalString(options.Feature, configuration["FEEDBACK__FEATURE"]);
        var apiBaseUri = ResolveApiBaseUri(options);
        string accessToken;
        try
        {
            // The token provider needs the resolved workspace id, so workspace resolution must
            // come first. Its configuration exception is rewrapped as a validation error so that
            // it yields exit code 1 instead of the unexpected-error path.
            accessToken = tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new FeedbackCliValidationException(ex.Message);
        }

        // SubmittedAt is read from the clock here, at resolution time, before the request is sent.
        return new ResolvedFeedbackOptions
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
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            SubmittedAt = _timeProvider.GetUtcNow()
        };
    }

    private Guid ResolveWorkspaceId(FeedbackCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        // A configured value that is not a valid GUID is treated like an absent one and produces
        // the same "required" message.
        if (Guid.TryParse(configuration["WORKSPACE__ID"], out var configuredWorkspaceId))
        {
            return configuredWorkspaceId;
        }

        throw new FeedbackCliValidationException(
            "WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    private Guid ResolveTaskId(FeedbackCliOptions options)
    {
        if (options.TaskId.HasValue)
        {
            return options.TaskId.Value;
        }

        // As with the workspace id, a malformed configured task id gives the same message as a
        // missing one.
        if (Guid.TryParse(configuration["FEEDBACK__TASK__ID"], out var configuredTaskId))
        {
            return configuredTaskId;
        }

        throw new FeedbackCliValidationException("TaskId is required. Supply --task-id or WELSATO__FEEDBACK__TASK__ID.");
    }

    private string ResolveAgentName(FeedbackCliOptions options)
    {
        // A whitespace-only CLI name falls through to configuration. Values from both sources are
        // trimmed, so " planner " becomes "planner".
        if (!string.IsNullOrWhiteSpace(options.AgentName))
        {
            return options.AgentName.Trim();
        }

        var configuredAgentName = configuration["FEEDBACK__AGENT__NAME"];
        if (!string.IsNullOrWhiteSpace(configuredAgentName))
        {
            return configuredAgentName.Trim();
        }

        throw new FeedbackCliValidationException("Agent name is required. Supply --agent or WELSATO__FEEDBACK__AGENT__NAME.");
    }

    private ExecutionType ResolveExecutionType(FeedbackCliOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.ExecutionType))
        {
            // Parsing ignores case, and Enum.TryParse also accepts numeric strings such as "2",
            // even for numbers with no named member. An invalid CLI value is an error even when
            // configuration holds a valid one.
            if (Enum.TryParse<ExecutionType>(options.ExecutionType.Trim(), true, out var parsed))
            {
                return parsed;
            }

            throw new FeedbackCliValidationException("Unsupported execution type specified with --execution-type.");
        }

        var configuredExecutionType = configuration["FEEDBACK__EXECUTION__TYPE"];
        if (string.IsNullOrWhiteSpace(configuredExecutionType))
        {
            // When neither source sets it, the execution type defaults to Unknown instead of
            // failing.
            return ExecutionType.Unknown;
        }

        if (Enum.TryParse<ExecutionType>(configuredExecutionType.Trim(), true, out var configuredParsed))
        {
            return configuredParsed;
        }

        throw new FeedbackCliValidationException("WELSATO__FEEDBACK__EXECUTION__TYPE must be a valid ExecutionType value.");
    }

    private bool? ResolveHelpfulFlag(FeedbackCliOptions options)
    {
        if (options.IsHelpful.HasValue)
        {
            return options.IsHelpful.Value;
        }

        var configured = configuration["FEEDBACK__HELPFUL"];
        if (string.IsNullOrWhiteSpace(configured))
        {
            // Null means helpfulness was given nowhere, and it is passed on as null to both the
            // record and the DTO.
            return null;
        }

        // bool.TryParse accepts only true or false in any case. So "yes" or "1", which the
        // command-line parser accepts for --helpful, fail when they come from configuration.
        if (bool.TryParse(configured.Trim(), out var parsedFlag))
        {
            return parsedFlag;
        }

        throw new FeedbackCliValidationException("WELSATO__FEEDBACK__HELPFUL must be true or false.");
    }

    private Uri ResolveApiBaseUri(FeedbackCliOptions options)
    {
        // An invalid CLI URL is a validation error; without one, configuration and then the local
        // default are used.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            if (Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var cliBaseUri))
            {
                return cliBaseUri;
            }

            throw new FeedbackCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configuredBaseUrl = configuration["API__BASE_URL"];
        // A malformed configured URL is skipped without an error and the built-in default is used,
        // unlike a malformed CLI URL, which fails.
        if (!string.IsNullOrWhiteSpace(configuredBaseUrl)
            && Uri.TryCreate(configuredBaseUrl.Trim(), UriKind.Absolute, out var configuredBaseUri))
        {
            return configuredBaseUri;
        }

        if (Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var fallback))
        {
            return fallback;
        }

        throw new FeedbackCliValidationException("Unable to resolve WelsaTo API base URL.");
    }

    /// <summary>
    /// Shared fallback for the optional text settings: a non-blank CLI value wins, and blank values
    /// from either source become null. For example, CLI "  " with configuration " ops " yields
    /// "ops", and both blank yields null.
    /// </summary>
    private static string? ResolveOptionalString(string? cliValue, string? configured)
    {
        if (!string.IsNullOrWhiteSpace(cliValue))
        {
            return cliValue.Trim();
        }

        if (string.IsNullOrWhiteSpace(configured))
        {
            return null;
        }

        return configured.Trim();
    }

    /// <summary>
    /// These numbers are stored in FeedbackCliResult.ExitCode, so changing them changes the codes
    /// that callers see.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }
}
