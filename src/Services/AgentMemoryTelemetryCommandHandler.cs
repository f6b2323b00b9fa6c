/*
 * Runs the `analytics agent-memory` commands. It first resolves parsed options against
 * configuration and the workspace token provider, then calls either the telemetry or the records
 * endpoint through the API client, and wraps the outcome in an AgentMemoryTelemetryCliResult.
 * Resolution finishes before any request is sent, so an option or configuration problem never
 * reaches the network. ExecuteAsync does not throw for the failures it catches; it returns a
 * result whose exit code comes from the nested ExitCode enum, and it logs only unexpected
 * exceptions.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

public sealed class AgentMemoryTelemetryCommandHandler
{

    private IConfiguration configuration;
    private IAgentMemoryTelemetryApiClient apiClient;
    private WorkspaceAccessTokenProvider tokenProvider;
    private ILogger<AgentMemoryTelemetryCommandHandler> logger;
    public AgentMemoryTelemetryCommandHandler(
        IConfiguration configuration,
        IAgentMemoryTelemetryApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<AgentMemoryTelemetryCommandHandler> logger)
    {
        this.configuration = configuration;
        this.apiClient = apiClient;
        this.tokenProvider = tokenProvider;
        this.logger = logger;
    }

    /// <summary>
    /// Validation exceptions map to 1, request exceptions to 2, and cancellation or any other
    /// exception to 3. Only the last catch writes to the logger.
    /// </summary>
    public async Task<AgentMemoryTelemetryCliResult> ExecuteAsync(
        AgentMemoryTelemetryCliOptions options,
        CancellationToken ct)
    {
        try
        {
            var resolved = ResolveOptions(options);

            // The default arm covers any Command value other than the two handled ones.
            return resolved.Command switch
            {
                AgentMemoryTelemetryCommand.Telemetry => await ExecuteTelemetryAsync(resolved, ct)
                    .ConfigureAwait(false),
                AgentMemoryTelemetryCommand.Records => await ExecuteRecordsAsync(resolved, ct)
                    .ConfigureAwait(false),
                _ => new AgentMemoryTelemetryCliResult
                {
                    ExitCode = (int)ExitCode.ValidationError,
                    ErrorMessage = "Unsupported agent-memory analytics command."
                }
            };
        }
        catch (AgentMemoryTelemetryCliValidationException ex)
        {
            return new AgentMemoryTelemetryCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (AgentMemoryTelemetryCliRequestException ex)
        {
            return new AgentMemoryTelemetryCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            return new AgentMemoryTelemetryCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Agent memory telemetry command cancelled."
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error executing agent memory telemetry command.");
            return new AgentMemoryTelemetryCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Unexpected error: " + ex.Message
            };
        }
    }

    private async Task<AgentMemoryTelemetryCliResult> ExecuteTelemetryAsync(
        ResolvedAgentMemoryTelemetryOptions resolved,
        CancellationToken ct)
    {
        var request = new AgentMemoryTelemetryApiRequest(
            resolved.WorkspaceId,
            resolved.ApiBaseUri,
            resolved.AccessToken);

        var telemetry = await apiClient
            .GetAsync(request, ct)
            .ConfigureAwait(false);

        // On success, the resolved options travel with the data so the output step can read
        // OutputFormat and the request context.
        return new AgentMemoryTelemetryCliResult
        {
            ExitCode = (int)ExitCode.Success,
            ResolvedOptions = resolved,
            Telemetry = telemetry
        };
    }

    /// <summary>
    /// Passes every resolved filter through; BuildListEndpoint drops the null ones from the query.
    /// </summary>
    private async Task<AgentMemoryTelemetryCliResult> ExecuteRecordsAsync(
        ResolvedAgentMemoryTelemetryOptions resolved,
        CancellationToken ct)
    {
        var request = new AgentMemoryRecordsApiRequest(
            resolved.WorkspaceId,
            resolved.ApiBaseUri,
            resolved.AccessToken,
            resolved.AgentId,
            resolved.Tag,
            resolved.Search,
            resolved.Limit);

        var records = await apiClient
            .ListAsync(request, ct)
            .ConfigureAwait(false);

        return new AgentMemoryTelemetryCliResult
        {
            ExitCode = (int)ExitCode.Success,
            ResolvedOptions = resolved,
            Records = records
        };
    }

    /// <summary>
    /// The workspace id is resolved first because the token provider needs it. A token
    /// configuration failure is rewrapped as a validation exception so that it maps to exit code 1
    /// rather than 3. Limit is checked here as well as in the parser, so options that reach the
    /// handler by any path still meet the positive-limit rule, and the value is then copied through
    /// unchanged.
    /// </summary>
    private ResolvedAgentMemoryTelemetryOptions ResolveOptions(AgentMemoryTelemetryCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);

        // A whitespace-only filter becomes null, which leaves it out of the records query
        // entirely.
        var agentId = string.IsNullOrWhiteSpace(options.AgentId) ? null : options.AgentId.Trim();
        var tag = string.IsNullOrWhiteSpace(options.Tag) ? null : options.Tag.Trim();
        var search = string.IsNullOrWhiteSpace(options.Search) ? null : options.Search.Trim();
        ValidateLimit(options.Limit);

        string accessToken;
        try
        {
            // Receives both the option value, which may be null, and the resolved workspace id.
            accessToken = tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new AgentMemoryTelemetryCliValidationException(ex.Message);
        }

        var outputFormat = ResolveOutputFormat(options);

        return new ResolvedAgentMemoryTelemetryOptions
        {
            Command = options.Command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            AgentId = agentId,
            Tag = tag,
            Search = search,
            Limit = options.Limit,
            OutputFormat = outputFormat
        };
    }

    /// <summary>
    /// An explicit option wins over configuration. A configured value that is missing or is not a
    /// valid GUID gives the same required-id error.
    /// </summary>
    private Guid ResolveWorkspaceId(AgentMemoryTelemetryCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        var configured = configuration["WORKSPACE__ID"];
        if (Guid.TryParse(configured, out var workspaceId))
        {
            return workspaceId;
        }

        throw new AgentMemoryTelemetryCliValidationException(
            "WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    /// <summary>
    /// Tries the option, then configuration, then a localhost default; an option that is not an
    /// absolute URI is rejected, a configured one is skipped.
    /// </summary>
    private Uri ResolveApiBaseUri(AgentMemoryTelemetryCliOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) &&
            Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var optionUri))
        {
            return optionUri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new AgentMemoryTelemetryCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configured = configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) &&
            Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configuredUri))
        {
            return configuredUri;
        }

        if (!Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var fallback))
        {
            throw new AgentMemoryTelemetryCliValidationException("Unable to resolve WelsaTo API base URL.");
        }

        return fallback;
    }

    /// <summary>
    /// Table is used when no --output was given.
    /// </summary>
    private static AgentMemoryTelemetryOutputFormat ResolveOutputFormat(
        AgentMemoryTelemetryCliOptions options)
        => options.OutputFormat ?? AgentMemoryTelemetryOutputFormat.Table;

    /// <summary>
    /// Null means no limit parameter is sent; 0 or any negative value is rejected.
    /// </summary>
    private static void ValidateLimit(int? limit)
    {
        if (limit is not null && limit.Value <= 0)
        {
            throw new AgentMemoryTelemetryCliValidationException("--limit must be greater than zero.");
        }
    }

    /// <summary>
    /// These values are the process exit codes that the handler stores in each result.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }
}
