/*
 * Runs a template dashboard command. It resolves the workspace, API address and access token from
 * command-line options, configuration and a token provider, calls the dashboard API client, and
 * can narrow the returned teams by name. Every outcome, including failure, becomes a
 * TemplateDashboardCliResult carrying a numeric code from the nested ExitCode enum, plus a message
 * and detail where available. Option resolution sits in the same try block as the API call, so bad
 * input and request failures are reported through one path rather than thrown to the caller.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Handles execution of template dashboard commands.
/// </summary>
public class TemplateDashboardCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly ITemplateDashboardApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<TemplateDashboardCommandHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="TemplateDashboardCommandHandler"/> class.
    /// </summary>
    public TemplateDashboardCommandHandler(
        IConfiguration configuration,
        ITemplateDashboardApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<TemplateDashboardCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// Executes the template dashboard command with the specified options.
    /// </summary>
    public async Task<TemplateDashboardCliResult> ExecuteAsync(TemplateDashboardCliOptions options, CancellationToken ct)
    {
        try
        {
            // Resolution runs first, so a validation error stops the command before any HTTP
            // request is sent.
            var resolved = ResolveOptions(options);
            var context = new TemplateDashboardApiContext(resolved.WorkspaceId, resolved.ApiBaseUri, resolved.AccessToken);

            // Only Export is handled. Any other command throws a validation exception, which the
            // catch below turns into ValidationError (1).
            return resolved.Command switch
            {
                TemplateDashboardCommand.Export => new TemplateDashboardCliResult(
                    (int)ExitCode.Success,
                    ApplyTeamFilter(await _apiClient.GetDashboardAsync(context, ct).ConfigureAwait(false), resolved.TeamFilter),
                    resolved,
                    null,
                    null,
                    null),
                _ => throw new TemplateDashboardCliValidationException("Unsupported template dashboard command.")
            };
        }
        catch (TemplateDashboardCliValidationException ex)
        {
            // Failure results leave the dashboard and the resolved options null. They carry only a
            // message and, for request failures, the server's detail text.
            return new TemplateDashboardCliResult((int)ExitCode.ValidationError, null, null, null, ex.Message, null);
        }
        catch (TemplateDashboardCliRequestException ex)
        {
            return new TemplateDashboardCliResult((int)ExitCode.RequestFailed, null, null, null, ex.Message, ex.Detail);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets the same code as an unexpected error, but it is caught before the
            // general handler and so is never logged.
            return new TemplateDashboardCliResult((int)ExitCode.UnexpectedError, null, null, null, "Template dashboard command cancelled.", null);
        }
        catch (Exception ex)
        {
            // Only exceptions that no earlier catch handled are logged. The user-facing message
            // embeds the exception's own message.
            _logger.LogError(ex, "Unexpected error executing template dashboard command.");
            return new TemplateDashboardCliResult((int)ExitCode.UnexpectedError, null, null, null, $"Unexpected error: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Filters with a case-insensitive substring match on team names. A filter of 'ops' keeps
    /// 'DevOps' and 'Ops Core' and drops 'Platform'. A blank filter returns the dashboard
    /// unchanged; otherwise a record copy is made with 'with', replacing only Teams.
    /// </summary>
    private static TemplateDashboardDto ApplyTeamFilter(TemplateDashboardDto dashboard, string? teamFilter)
    {
        if (dashboard is null)
        {
            throw new TemplateDashboardCliValidationException("Dashboard payload was null.");
        }

        if (string.IsNullOrWhiteSpace(teamFilter))
        {
            return dashboard;
        }

        var normalized = teamFilter.Trim();
        var filteredTeams = dashboard.Teams
            .Where(team => team.Name.Contains(normalized, StringComparison.OrdinalIgnoreCase))
            .ToList();

        return dashboard with { Teams = filteredTeams };
    }

    private ResolvedTemplateDashboardOptions ResolveOptions(TemplateDashboardCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The workspace is resolved before the token because the token provider takes the
        // workspace id as input.
        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);

        string accessToken;
        try
        {
            // Token configuration errors are rethrown as validation errors, so they map to
            // ValidationError instead of the unexpected-error path.
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new TemplateDashboardCliValidationException(ex.Message);
        }

        // A missing output format becomes the enum's default (zero) value.
        var outputFormat = options.OutputFormat.GetValueOrDefault();
        // A blank team filter is normalised to null, and a non-blank one is trimmed, so
        // ApplyTeamFilter can skip filtering on null.
        var teamFilter = string.IsNullOrWhiteSpace(options.TeamFilter)
            ? null
            : options.TeamFilter.Trim();

        return new ResolvedTemplateDashboardOptions
        {
            Command = options.Command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            TeamFilter = teamFilter
        };
    }

    /// <summary>
    /// The command-line value wins. Otherwise the configuration key WORKSPACE__ID is parsed, and a
    /// missing or non-GUID value there ends in a validation error.
    /// </summary>
    private Guid ResolveWorkspaceId(TemplateDashboardCliOptions options)
    {
        if (options.WorkspaceId is { } cliWorkspace)
        {
            return cliWorkspace;
        }

        if (Guid.TryParse(_configuration["WORKSPACE__ID"], out var configuredWorkspace))
        {
            return configuredWorkspace;
        }

        throw new TemplateDashboardCliValidationException(
            "WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    private Uri ResolveApiBaseUri(TemplateDashboardCliOptions options)
    {
        // An invalid command-line URL is reported; without one, the next source is tried.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var cliUri))
        {
            return cliUri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new TemplateDashboardCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configuredUri))
        {
            return configuredUri;
        }

        return new Uri("https://localhost:5001");
    }

    /// <summary>
    /// Exit codes for dashboard commands.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>
        /// Stored as the integer code of each result: 1 for bad input or configuration, 2 for a
        /// failed HTTP request, 3 for cancellation or any other exception.
        /// </summary>
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }
}
