using System.Text.Json;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Ensembles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Maps every outcome to an exit code: 1 for bad input, configuration or request file, 2 for an
/// HTTP failure or empty response, 3 for cancellation or anything else.
/// </summary>
public class EnsembleInvocationCommandHandler
{
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }

    private static readonly JsonSerializerOptions RequestFileOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly IConfiguration _configuration;
    private readonly IEnsembleInvocationApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<EnsembleInvocationCommandHandler> _logger;

    public EnsembleInvocationCommandHandler(
        IConfiguration configuration,
        IEnsembleInvocationApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<EnsembleInvocationCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    public async Task<EnsembleInvocationCliResult> ExecuteAsync(EnsembleInvocationCliOptions options, CancellationToken ct)
    {
        try
        {
            // Validation, including reading the request file, runs before any request, so a bad
            // file or missing token fails with exit code 1 without touching the network.
            var resolved = await ResolveOptionsAsync(options, ct).ConfigureAwait(false);
            var context = new EnsembleInvocationApiContext(resolved.WorkspaceId, resolved.ApiBaseUri, resolved.AccessToken);
            var invocation = await _apiClient.InvokeAsync(context, resolved.Request, ct).ConfigureAwait(false);

            return new EnsembleInvocationCliResult
            {
                ExitCode = (int)ExitCode.Success,
                Invocation = invocation,
                ResolvedOptions = resolved
            };
        }
        catch (EnsembleInvocationCliValidationException ex)
        {
            return new EnsembleInvocationCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (EnsembleInvocationCliRequestException ex)
        {
            return new EnsembleInvocationCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            return new EnsembleInvocationCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Ensemble invocation cancelled."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error executing ensemble invocation command.");
            return new EnsembleInvocationCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Unexpected error: " + ex.Message
            };
        }
    }

    private async Task<ResolvedEnsembleInvocationOptions> ResolveOptionsAsync(EnsembleInvocationCliOptions options, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);

        var workspaceId = ResolveWorkspaceId(options);
        var apiBase = ResolveApiBaseUri(options);

        string accessToken;
        // The provider's configuration error is rewrapped so a missing token counts as a
        // validation error (exit 1) rather than an unexpected one.
        try
        {
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new EnsembleInvocationCliValidationException(ex.Message);
        }

        if (string.IsNullOrWhiteSpace(options.RequestFile))
        {
            throw new EnsembleInvocationCliValidationException("RequestFile is required. Supply --request-file <path>.");
        }

        var requestFilePath = Path.GetFullPath(options.RequestFile);
        var request = await LoadRequestAsync(requestFilePath, ct).ConfigureAwait(false);
        var outputFormat = ResolveOutputFormat(options);

        return new ResolvedEnsembleInvocationOptions
        {
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBase,
            AccessToken = accessToken,
            RequestFilePath = requestFilePath,
            Request = request,
            OutputFormat = outputFormat
        };
    }

    private Guid ResolveWorkspaceId(EnsembleInvocationCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        // An unparseable configured value is treated the same as a missing one.
        if (Guid.TryParse(_configuration["WORKSPACE__ID"], out var workspaceId))
        {
            return workspaceId;
        }

        throw new EnsembleInvocationCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    private Uri ResolveApiBaseUri(EnsembleInvocationCliOptions options)
    {
        // An override that is not an absolute URI is an error; without one, the configured or
        // default base is used.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var overrideUri))
        {
            return overrideUri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new EnsembleInvocationCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configuredUri))
        {
            return configuredUri;
        }

        return new Uri("https://localhost:5001");
    }

    /// <summary>
    /// A missing file, invalid JSON (an empty file included) and a JSON null are all validation
    /// errors.
    /// </summary>
    private static async Task<AgentEnsembleInvocationRequest> LoadRequestAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            throw new EnsembleInvocationCliValidationException($"Request file '{path}' was not found.");
        }

        var content = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        AgentEnsembleInvocationRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<AgentEnsembleInvocationRequest>(content, RequestFileOptions);
        }
        catch (JsonException ex)
        {
            throw new EnsembleInvocationCliValidationException($"Request file '{path}' is not a valid ensemble invocation request: {ex.Message}");
        }

        return request ?? throw new EnsembleInvocationCliValidationException($"Request file '{path}' does not contain an ensemble invocation request.");
    }

    /// <summary>
    /// A blank format defaults to table; matching ignores case and surrounding spaces.
    /// </summary>
    private static EnsembleInvocationOutputFormat ResolveOutputFormat(EnsembleInvocationCliOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.OutputFormat))
        {
            return EnsembleInvocationOutputFormat.Table;
        }

        return options.OutputFormat.Trim().ToLowerInvariant() switch
        {
            "table" => EnsembleInvocationOutputFormat.Table,
            "json" => EnsembleInvocationOutputFormat.Json,
            _ => throw new EnsembleInvocationCliValidationException("Unsupported output format. Use 'table' or 'json'.")
        };
    }
}
