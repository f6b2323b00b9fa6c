/*
 * Runs the task heartbeat command. It resolves ids, API address, access token and output format
 * from the command options, configuration and token provider, then asks the API client to trigger
 * a heartbeat and packs the outcome into a TaskHeartbeatCliResult. All resolution happens before
 * any request is sent, so a missing id never reaches the network. ExecuteAsync catches every
 * exception and turns it into a numeric exit code with an error message, so callers get a result
 * object rather than a throw.
 */
using WelsaTo.Cli.Models;
using WelsaTo.Tasks.ContextSync;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

public class TaskHeartbeatCommandHandler
{
    /// <summary>
    /// Numeric codes stored in the result: 0 success, 1 bad or missing input, 2 API call failed, 3
    /// cancellation or anything else.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }

    private readonly IConfiguration _configuration;
    private readonly ITaskHeartbeatApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<TaskHeartbeatCommandHandler> _logger;

    public TaskHeartbeatCommandHandler(
        IConfiguration configuration,
        ITaskHeartbeatApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<TaskHeartbeatCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// Catch order matters: the two specific exception types must come before the general Exception
    /// handler, or every failure would be reported as code 3. A null options argument throws
    /// ArgumentNullException from ResolveOptions, so it lands in the general handler with code 3.
    /// </summary>
    public async Task<TaskHeartbeatCliResult> ExecuteAsync(TaskHeartbeatCliOptions options, CancellationToken ct)
    {
        try
        {
            var resolved = ResolveOptions(options);
            var context = new TaskHeartbeatApiContext(resolved.TaskId, resolved.ApiBaseUri, resolved.AccessToken);
            var request = new TaskContextHeartbeatTriggerRequest(resolved.AgentId, resolved.WorkspaceId);
            var snapshot = await _apiClient.TriggerAsync(context, request, ct).ConfigureAwait(false);

            return new TaskHeartbeatCliResult
            {
                ExitCode = (int)ExitCode.Success,
                Snapshot = snapshot,
                ResolvedOptions = resolved
            };
        }
        catch (TaskHeartbeatCliValidationException ex)
        {
            return new TaskHeartbeatCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (TaskHeartbeatCliRequestException ex)
        {
            return new TaskHeartbeatCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not logged and shares code 3 with unexpected errors.
            return new TaskHeartbeatCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Heartbeat command cancelled."
            };
        }
        catch (Exception ex)
        {
            // Only this branch logs. The logger gets the full exception, while the result carries
            // just its message.
            _logger.LogError(ex, "Unexpected error executing task heartbeat command.");
            return new TaskHeartbeatCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Unexpected error: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Each part is resolved in turn and the first missing or invalid one throws. So when both the
    /// workspace and task ids are absent, only the workspace error is reported.
    /// </summary>
    private ResolvedTaskHeartbeatOptions ResolveOptions(TaskHeartbeatCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var workspaceId = ResolveWorkspaceId(options);
        var taskId = ResolveTaskId(options);
        var agentId = ResolveAgentId(options);
        var apiBase = ResolveApiBaseUri(options);

        string accessToken;
        try
        {
            // Token provider configuration errors are rethrown as validation errors so they yield
            // exit code 1 instead of 3.
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new TaskHeartbeatCliValidationException(ex.Message);
        }

        var outputFormat = ResolveOutputFormat(options);

        return new ResolvedTaskHeartbeatOptions
        {
            WorkspaceId = workspaceId,
            TaskId = taskId,
            AgentId = agentId,
            ApiBaseUri = apiBase,
            AccessToken = accessToken,
            OutputFormat = outputFormat
        };
    }

    /// <summary>
    /// The command-line value wins; otherwise the configuration key WORKSPACE__ID is used if it
    /// parses as a GUID. A configured value that is not a GUID is treated like a missing one.
    /// </summary>
    private Guid ResolveWorkspaceId(TaskHeartbeatCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        if (Guid.TryParse(_configuration["WORKSPACE__ID"], out var workspaceId))
        {
            return workspaceId;
        }

        throw new TaskHeartbeatCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    /// <summary>
    /// Task and agent ids have no configuration fallback; they must come from the options.
    /// </summary>
    private static Guid ResolveTaskId(TaskHeartbeatCliOptions options)
    {
        if (options.TaskId.HasValue)
        {
            return options.TaskId.Value;
        }

        throw new TaskHeartbeatCliValidationException("TaskId is required. Supply --task-id <guid>.");
    }

    private static Guid ResolveAgentId(TaskHeartbeatCliOptions options)
    {
        if (options.AgentId.HasValue)
        {
            return options.AgentId.Value;
        }

        throw new TaskHeartbeatCliValidationException("AgentId is required. Supply --agent-id <guid>.");
    }

    private Uri ResolveApiBaseUri(TaskHeartbeatCliOptions options)
    {
        // An override that is not an absolute URI is an error; without one, the configured or
        // default base is used.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var overrideUri))
        {
            return overrideUri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new TaskHeartbeatCliValidationException("--api-base-url must be an absolute URI.");
        }

        // A configured API__BASE_URL that is blank or not absolute is skipped without an error and
        // the local default is used, unlike an invalid override.
        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configuredUri))
        {
            return configuredUri;
        }

        // Fallback to default local API host
        if (!Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var defaultUri))
        {
            throw new TaskHeartbeatCliValidationException("Unable to resolve WelsaTo API base URL.");
        }

        return defaultUri;
    }

    /// <summary>
    /// Blank means table. Otherwise the value is trimmed and lower-cased, so " JSON " selects Json,
    /// and anything besides table or json is a validation error.
    /// </summary>
    private static TaskHeartbeatOutputFormat ResolveOutputFormat(TaskHeartbeatCliOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.OutputFormat))
        {
            return TaskHeartbeatOutputFormat.Table;
        }

        return options.OutputFormat.Trim().ToLowerInvariant() switch
        {
            "table" => TaskHeartbeatOutputFormat.Table,
            "json" => TaskHeartbeatOutputFormat.Json,
            _ => throw new TaskHeartbeatCliValidationException("Unsupported output format. Choose 'table' or 'json'.")
        };
    }
}
