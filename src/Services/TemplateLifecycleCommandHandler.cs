/*
 * Turns parsed lifecycle options into one API call and returns a result object that carries a
 * process exit code. ExecuteAsync first runs ResolveOptions, which trims and checks the template
 * name, takes the workspace id, API base address and access token from the options or from
 * configuration, and enforces the rules for each command. It then builds the API context and sends
 * Show, Approve or Reject to the client. Failures come back as results instead of escaping:
 * validation problems give exit code 1, request failures give 2, and cancellation or any other
 * exception gives 3.
 */
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Coordinates execution of template lifecycle CLI commands.
/// </summary>
public class TemplateLifecycleCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly ITemplateLifecycleApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<TemplateLifecycleCommandHandler> _logger;

    public TemplateLifecycleCommandHandler(
        IConfiguration configuration,
        ITemplateLifecycleApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<TemplateLifecycleCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    public async Task<TemplateLifecycleCliResult> ExecuteAsync(TemplateLifecycleCliOptions options, CancellationToken ct)
    {
        try
        {
            // Resolution runs inside the try, so its validation exceptions become result objects.
            // A null options argument throws ArgumentNullException, which is not a validation
            // exception, so it lands in the final catch with exit code 3.
            var resolved = ResolveOptions(options);
            var context = new TemplateLifecycleApiContext(
                resolved.WorkspaceId,
                resolved.TemplateName,
                resolved.ApiBaseUri,
                resolved.AccessToken);

            switch (resolved.Command)
            {
                case TemplateLifecycleCommand.Show:
                {
                    // Show ignores promotion id, reviewer and notes even when they are supplied.
                    // The formatter later reads OutputFormat and TemplateName from the
                    // ResolvedOptions attached here.
                    var timeline = await _apiClient.GetTimelineAsync(context, ct).ConfigureAwait(false);
                    return new TemplateLifecycleCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Timeline = timeline,
                        ResolvedOptions = resolved
                    };
                }
                case TemplateLifecycleCommand.Approve:
                {
                    // The null-forgiving operators rely on ResolveOptions having thrown unless
                    // Reviewer and PromotionId are set for Approve and Reject. For Approve the
                    // notes are passed on as given, possibly null or padded; only Reject trims
                    // them and requires them.
                    var decision = new TemplateLifecyclePromotionDecision(resolved.Reviewer!, resolved.Notes);
                    var promotion = await _apiClient.ApproveAsync(context, resolved.PromotionId!.Value, decision, ct).ConfigureAwait(false);
                    return new TemplateLifecycleCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Promotion = promotion,
                        ResolvedOptions = resolved,
                        Message = "Promotion approved."
                    };
                }
                case TemplateLifecycleCommand.Reject:
                {
                    var decision = new TemplateLifecyclePromotionDecision(resolved.Reviewer!, resolved.Notes);
                    var promotion = await _apiClient.RejectAsync(context, resolved.PromotionId!.Value, decision, ct).ConfigureAwait(false);
                    return new TemplateLifecycleCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Promotion = promotion,
                        ResolvedOptions = resolved,
                        Message = "Promotion rejected."
                    };
                }
                default:
                    // Reached only for a Command value outside the three handled members, such as
                    // an undefined enum cast. It is reported through the validation branch with
                    // exit code 1.
                    throw new TemplateLifecycleCliValidationException("Unsupported lifecycle command.");
            }
        }
        catch (TemplateLifecycleCliValidationException ex)
        {
            return new TemplateLifecycleCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (TemplateLifecycleCliRequestException ex)
        {
            // This is the only branch that fills ErrorDetail, and it takes the value from the
            // exception's Detail.
            return new TemplateLifecycleCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            // This catch also covers TaskCanceledException, which derives from
            // OperationCanceledException. It maps to exit code 3 like the general catch but writes
            // no log entry.
            return new TemplateLifecycleCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Template lifecycle command cancelled."
            };
        }
        catch (Exception ex)
        {
            // Only unexpected exceptions are logged with their stack. Every other branch reports
            // through the result alone.
            _logger.LogError(ex, "Unexpected error executing template lifecycle command.");
            return new TemplateLifecycleCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Unexpected error: " + ex.Message
            };
        }
    }

    /// <summary>
    /// The checks run in a fixed order: template name, workspace id, base address, token, then the
    /// fields each command needs. The first failing check decides the message that is reported.
    /// </summary>
    private ResolvedTemplateLifecycleOptions ResolveOptions(TemplateLifecycleCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var templateName = options.TemplateName?.Trim();
        if (string.IsNullOrWhiteSpace(templateName))
        {
            throw new TemplateLifecycleCliValidationException("Template name is required.");
        }

        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);
        string accessToken;
        try
        {
            // A token configuration error is rewrapped as a validation exception, so it is
            // reported with exit code 1 rather than falling through to the unexpected-error
            // branch.
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new TemplateLifecycleCliValidationException(ex.Message);
        }
        // When no format was given, table output is used.
        var outputFormat = options.OutputFormat ?? TemplateLifecycleOutputFormat.Table;

        Guid? promotionId = null;
        string? reviewer = null;
        // Notes start as given. Only Reject replaces them with a trimmed value, so Show and
        // Approve keep the raw string, including null.
        string? notes = options.Notes;

        if (options.Command is TemplateLifecycleCommand.Approve or TemplateLifecycleCommand.Reject)
        {
            if (!options.PromotionId.HasValue)
            {
                throw new TemplateLifecycleCliValidationException("PromotionId is required for approve or reject commands.");
            }
            promotionId = options.PromotionId.Value;

            // Trimming first means a whitespace-only reviewer counts as missing.
            reviewer = options.Reviewer?.Trim();
            if (string.IsNullOrWhiteSpace(reviewer))
            {
                throw new TemplateLifecycleCliValidationException("Reviewer is required for approve or reject commands.");
            }

            if (options.Command == TemplateLifecycleCommand.Reject)
            {
                notes = options.Notes?.Trim();
                if (string.IsNullOrWhiteSpace(notes))
                {
                    throw new TemplateLifecycleCliValidationException("Notes are required when rejecting a promotion.");
                }
            }
        }

        return new ResolvedTemplateLifecycleOptions
        {
            Command = options.Command,
            TemplateName = templateName,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            PromotionId = promotionId,
            Reviewer = reviewer,
            Notes = notes
        };
    }

    private Guid ResolveWorkspaceId(TemplateLifecycleCliOptions options)
    {
        // The command-line value wins. The configured value must parse as a GUID, so an unparsable
        // one is treated the same as an absent one and leads to the exception below.
        if (options.WorkspaceId is { } id)
        {
            return id;
        }

        if (Guid.TryParse(_configuration["WORKSPACE__ID"], out var fromConfig))
        {
            return fromConfig;
        }

        throw new TemplateLifecycleCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    /// <summary>
    /// Order is command line, then configuration, then the local default. An invalid or relative
    /// command-line URL is reported; such a configured URL is silently skipped.
    /// </summary>
    private Uri ResolveApiBaseUri(TemplateLifecycleCliOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) &&
            Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var cliValue))
        {
            return cliValue;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new TemplateLifecycleCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configValue = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configValue) && Uri.TryCreate(configValue.Trim(), UriKind.Absolute, out var apiBase))
        {
            return apiBase;
        }

        // Used when no command-line value was given and the configured value is absent, blank or
        // not absolute.
        return new Uri("https://localhost:5001");
    }

    /// <summary>
    /// Process exit codes returned by ExecuteAsync.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }
}
