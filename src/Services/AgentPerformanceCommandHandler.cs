/*
 * Runs the agent performance export command. It resolves the parsed options against configuration
 * and the token provider, calls the API client, and wraps the outcome in a result with a numeric
 * exit code. ResolveOptions must run first, because the API context is built from its workspace
 * id, base URI and token. Expected failures become results instead of propagating: validation
 * problems give exit code 1, failed HTTP requests give 2, and cancellation or anything else gives
 * 3. Only the last case is logged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using WelsaTo.Cli.Models;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Coordinates execution of agent performance analytics commands.
/// </summary>
public class AgentPerformanceCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly IAgentPerformanceApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<AgentPerformanceCommandHandler> _logger;

    public AgentPerformanceCommandHandler(
        IConfiguration configuration,
        IAgentPerformanceApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<AgentPerformanceCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// Executes the requested performance analytics command.
    /// </summary>
    public async Task<AgentPerformanceCliResult> ExecuteAsync(AgentPerformanceCliOptions options, CancellationToken ct)
    {
        try
        {
            var resolved = ResolveOptions(options);
            var context = new AgentPerformanceApiContext(resolved.WorkspaceId, resolved.ApiBaseUri, resolved.AccessToken);

            switch (resolved.Command)
            {
                case AgentPerformanceCommand.Export:
                    // CSV output downloads the server's export file directly. Table and JSON both
                    // fetch snapshots and leave rendering to the caller.
                    if (resolved.OutputFormat == AgentPerformanceOutputFormat.Csv)
                    {
                        var export = await _apiClient.DownloadExportAsync(context, resolved.AgentFilter, resolved.TaskTypeFilter, ct).ConfigureAwait(false);
                        return new AgentPerformanceCliResult
                        {
                            ExitCode = (int)ExitCode.Success,
                            Export = export,
                            ResolvedOptions = resolved
                        };
                    }

                    var snapshots = await _apiClient.GetSnapshotsAsync(context, resolved.AgentFilter, resolved.TaskTypeFilter, ct).ConfigureAwait(false);
                    return new AgentPerformanceCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Snapshots = snapshots,
                        ResolvedOptions = resolved
                    };

                // Any other command value is reported as a validation error with exit code 1.
                default:
                    throw new AgentPerformanceCliValidationException("Unsupported agent performance command.");
            }
        }
        catch (AgentPerformanceCliValidationException ex)
        {
            // Error results set no ResolvedOptions, Snapshots or Export, only the exit code and
            // message.
            return new AgentPerformanceCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (AgentPerformanceCliRequestException ex)
        {
            return new AgentPerformanceCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported with the unexpected-error code but is not logged.
            return new AgentPerformanceCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Agent performance command cancelled."
            };
        }
        catch (Exception ex)
        {
            // This also catches the ArgumentNullException that ResolveOptions throws when options
            // is null.
            _logger.LogError(ex, "Unexpected error executing agent performance command.");
            return new AgentPerformanceCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Unexpected error: " + ex.Message
            };
        }
    }

    private ResolvedAgentPerformanceOptions ResolveOptions(AgentPerformanceCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);

        string accessToken;
        try
        {
            // The explicit token and the resolved workspace id go to the provider. Its
            // configuration errors are rethrown as validation errors so they map to exit code 1
            // rather than 3.
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new AgentPerformanceCliValidationException(ex.Message);
        }

        // Without --output the default is table, which takes the snapshot path.
        var outputFormat = options.OutputFormat ?? AgentPerformanceOutputFormat.Table;

        // Blank filters become null so the API client leaves them out of the query; any others are
        // trimmed.
        var agentFilter = string.IsNullOrWhiteSpace(options.AgentFilter) ? null : options.AgentFilter.Trim();
        var taskTypeFilter = string.IsNullOrWhiteSpace(options.TaskTypeFilter) ? null : options.TaskTypeFilter.Trim();

        return new ResolvedAgentPerformanceOptions
        {
            Command = options.Command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            AgentFilter = agentFilter,
            TaskTypeFilter = taskTypeFilter
        };
    }

    private Guid ResolveWorkspaceId(AgentPerformanceCliOptions options)
    {
        // An explicit --workspace-id always wins over configuration.
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        // The configuration key is "WORKSPACE__ID", while the message names
        // WELSATO__WORKSPACE__ID, so a prefix is assumed to be removed by the configuration
        // source. A value that does not parse is treated as missing.
        if (Guid.TryParse(_configuration["WORKSPACE__ID"], out var workspaceId))
        {
            return workspaceId;
        }

        throw new AgentPerformanceCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    private Uri ResolveApiBaseUri(AgentPerformanceCliOptions options)
    {
        // A given URL that is not absolute is reported as an error; without one, configuration is
        // tried next.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var uri))
        {
            return uri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new AgentPerformanceCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configuredUri))
        {
            return configuredUri;
        }

        return new Uri("https://localhost:5001");
    }

    /// <summary>
    /// Exit codes returned by the agent performance command handler.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>
        /// Each value is cast to int when stored on the result, so the numbers, not the names,
        /// reach the caller.
        /// </summary>
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }
}
