/*
 * Runs the mcp agents list command and turns parsed CLI options into a McpAgentsCliResult carrying
 * an exit code. ExecuteAsync first resolves each option, falling back to configuration and then to
 * defaults where one is missing. It then builds the API context and has QueryAgentsAsync pick one
 * of four client queries based on which filters are present. Every exception is caught and mapped
 * to an exit code rather than propagated: validation failures become 1, HTTP failures 2, and
 * cancellation or anything else 3.
 */
using WelsaTo.Cli.Models;
using WelsaTo.Agents.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Handles execution of OpenMCP registry CLI commands.
/// </summary>
public class McpAgentsCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly IMcpAgentsApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<McpAgentsCommandHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="McpAgentsCommandHandler"/> class.
    /// </summary>
    /// <param name="configuration">The shared configuration.</param>
    /// <param name="apiClient">The OpenMCP registry API client.</param>
    /// <param name="tokenProvider">The workspace access token provider.</param>
    /// <param name="logger">The logger.</param>
    public McpAgentsCommandHandler(
        IConfiguration configuration,
        IMcpAgentsApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<McpAgentsCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// Executes the OpenMCP registry command and returns the result.
    /// </summary>
    /// <param name="options">CLI options.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The outcome of the command.</returns>
    public async Task<McpAgentsCliResult> ExecuteAsync(McpAgentsCliOptions options, CancellationToken ct)
    {
        try
        {
            // Resolution runs inside the try so its validation errors become exit code 1; a null
            // options argument instead throws ArgumentNullException and lands in the general catch
            // as exit code 3.
            var resolved = ResolveOptions(options);
            var context = new McpAgentsApiContext(resolved.WorkspaceId, resolved.ApiBaseUri, resolved.AccessToken);

            var agents = await QueryAgentsAsync(resolved, context, ct).ConfigureAwait(false);

            // Agents and ResolvedOptions are set only on this success path; the failure results
            // below carry just the exit code and messages.
            return new McpAgentsCliResult
            {
                ExitCode = (int)ExitCode.Success,
                Agents = agents,
                ResolvedOptions = resolved
            };
        }
        catch (McpAgentsCliValidationException ex)
        {
            return new McpAgentsCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (McpAgentsCliRequestException ex)
        {
            // Catch order matters: this specific request exception must precede the general
            // Exception handler, or its Detail would be lost.
            return new McpAgentsCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            // Also catches TaskCanceledException, so an HttpClient timeout is reported as
            // cancelled, with exit code 3.
            return new McpAgentsCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "OpenMCP registry command cancelled."
            };
        }
        catch (Exception ex)
        {
            // Only this path logs, since the other failures already carry a user-facing message.
            _logger.LogError(ex, "Unexpected error executing OpenMCP registry command.");
            return new McpAgentsCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = $"Unexpected error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Filters have already been trimmed, with blanks turned to null, so an empty check means "not
    /// supplied". For example, capability "review" with repository type "git" uses the match
    /// endpoint, while capability alone uses by-capability.
    /// </summary>
    private async Task<IReadOnlyList<OpenMcpAgentDescriptor>> QueryAgentsAsync(
        ResolvedMcpAgentsOptions resolved,
        McpAgentsApiContext context,
        CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(resolved.Capability) && !string.IsNullOrEmpty(resolved.RepositoryType))
        {
            return await _apiClient
                .GetByCapabilityAndRepositoryAsync(context, resolved.Capability!, resolved.RepositoryType!, ct)
                .ConfigureAwait(false);
        }

        if (!string.IsNullOrEmpty(resolved.Capability))
        {
            return await _apiClient
                .GetByCapabilityAsync(context, resolved.Capability!, ct)
                .ConfigureAwait(false);
        }

        if (!string.IsNullOrEmpty(resolved.RepositoryType))
        {
            return await _apiClient
                .GetByRepositoryAsync(context, resolved.RepositoryType!, ct)
                .ConfigureAwait(false);
        }

        return await _apiClient
            .GetAllAsync(context, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The workspace id is resolved first because the token provider needs it to look up a
    /// workspace token.
    /// </summary>
    private ResolvedMcpAgentsOptions ResolveOptions(McpAgentsCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);

        string? accessToken;
        try
        {
            // Configuration problems from the token provider are rethrown as validation errors so
            // they surface as exit code 1 rather than an unexpected error.
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new McpAgentsCliValidationException(ex.Message);
        }

        var capability = NormalizeOptional(options.Capability);
        var repositoryType = NormalizeOptional(options.RepositoryType);
        var outputFormat = ResolveOutputFormat(options);

        return new ResolvedMcpAgentsOptions
        {
            Command = options.Command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            Capability = capability,
            RepositoryType = repositoryType,
            OutputFormat = outputFormat
        };
    }

    /// <summary>
    /// Precedence is the --workspace-id value, then the WORKSPACE__ID configuration key; a missing
    /// or non-GUID configured value fails validation.
    /// </summary>
    private Guid ResolveWorkspaceId(McpAgentsCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        var configured = _configuration["WORKSPACE__ID"];
        if (Guid.TryParse(configured, out var workspaceId))
        {
            return workspaceId;
        }

        throw new McpAgentsCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    private Uri ResolveApiBaseUri(McpAgentsCliOptions options)
    {
        // A value that is not an absolute URI is an error; without one, resolution falls back to
        // configuration and then the local default.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var overrideUri))
        {
            return overrideUri;
        }

        // A non-blank value reaching this point failed absolute-URI parsing, e.g. "api.example"
        // with no scheme.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new McpAgentsCliValidationException("--api-base-url must be an absolute URI.");
        }

        // Unlike the CLI value, a blank or non-absolute configured value is skipped silently and
        // resolution falls through to the default.
        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var baseUri))
        {
            return baseUri;
        }

        // Final fallback, matching the default shown in the parser's usage text.
        if (!Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var defaultUri))
        {
            throw new McpAgentsCliValidationException("Unable to determine a valid API base URL.");
        }

        return defaultUri;
    }

    /// <summary>
    /// Whitespace-only input becomes null, otherwise the value is trimmed, e.g. "  git " becomes
    /// "git".
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static McpAgentsOutputFormat ResolveOutputFormat(McpAgentsCliOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.OutputFormat))
        {
            return McpAgentsOutputFormat.Table;
        }

        // Matching is case-insensitive after trimming, so " JSON " selects Json, while a blank
        // value falls back to Table above.
        return options.OutputFormat.Trim().ToLowerInvariant() switch
        {
            "json" => McpAgentsOutputFormat.Json,
            "table" => McpAgentsOutputFormat.Table,
            _ => throw new McpAgentsCliValidationException("Unsupported output format. Use 'table' or 'json'.")
        };
    }

    /// <summary>
    /// Defines exit codes surfaced by the OpenMCP registry command.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>Successful execution.</summary>
        Success = 0,
        /// <summary>Validation or argument issues.</summary>
        ValidationError = 1,
        /// <summary>Remote request failure (4xx/5xx).</summary>
        RequestFailed = 2,
        /// <summary>Unexpected agent error.</summary>
        UnexpectedError = 3
    }
}
