using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Runs workspace diagnostics: 0 when a report comes back (whether or not every check passed),
/// 1 for bad input or configuration, 2 for an HTTP failure, 3 for cancellation or anything else.
/// </summary>
public sealed class DoctorCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly IWorkspaceDoctorApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<DoctorCommandHandler> _logger;

    public DoctorCommandHandler(
        IConfiguration configuration,
        IWorkspaceDoctorApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<DoctorCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// Catch order matters: cancellation is caught before Exception, so it gets exit code 3 without
    /// being logged as an error.
    /// </summary>
    public async Task<DoctorCliResult> ExecuteAsync(DoctorCliOptions options, CancellationToken ct)
    {
        try
        {
            var resolved = ResolveOptions(options);
            var context = new WorkspaceDoctorApiContext(resolved.WorkspaceId, resolved.ApiBaseUri, resolved.AccessToken);
            var report = await _apiClient.RunAsync(context, ct).ConfigureAwait(false);

            return new DoctorCliResult
            {
                ExitCode = 0,
                ResolvedOptions = resolved,
                Report = report
            };
        }
        catch (DoctorCliValidationException ex)
        {
            return new DoctorCliResult { ExitCode = 1, ErrorMessage = ex.Message };
        }
        catch (DoctorCliRequestException ex)
        {
            return new DoctorCliResult
            {
                ExitCode = 2,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail == ex.Message ? null : ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            return new DoctorCliResult { ExitCode = 3, ErrorMessage = "Doctor command cancelled." };
        }
        catch (Exception ex)
        {
            // Only unexpected failures are logged; the other exit paths just return a message.
            _logger.LogError(ex, "Unexpected error executing doctor command.");
            return new DoctorCliResult { ExitCode = 3, ErrorMessage = "Unexpected error: " + ex.Message };
        }
    }

    private ResolvedDoctorOptions ResolveOptions(DoctorCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The option wins over configuration, and configuration text that is not a GUID counts as
        // missing.
        Guid workspaceId;
        if (options.WorkspaceId.HasValue)
        {
            workspaceId = options.WorkspaceId.Value;
        }
        else if (!Guid.TryParse(_configuration["WORKSPACE__ID"], out workspaceId))
        {
            throw new DoctorCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
        }

        string accessToken;
        try
        {
            // Token configuration errors become validation errors, so they exit with 1.
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new DoctorCliValidationException(ex.Message);
        }

        // Output defaults to Table when --output was not given.
        return new ResolvedDoctorOptions
        {
            WorkspaceId = workspaceId,
            ApiBaseUri = ResolveApiBaseUri(options),
            AccessToken = accessToken,
            OutputFormat = options.OutputFormat ?? DoctorOutputFormat.Table
        };
    }

    /// <summary>
    /// The option is used first, then configuration, then localhost; a bad option throws, but a bad
    /// configured value quietly falls back to localhost.
    /// </summary>
    private Uri ResolveApiBaseUri(DoctorCliOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var overrideUri))
        {
            return overrideUri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new DoctorCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configuredUri))
        {
            return configuredUri;
        }

        return new Uri("https://localhost:5001");
    }
}
