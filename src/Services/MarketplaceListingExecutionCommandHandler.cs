/*
 * Turns parsed CLI options into one API call that updates a marketplace listing's execution
 * settings, and folds every outcome into a result carrying a numeric exit code. ExecuteAsync first
 * runs ResolveOptions, which fills each missing value from configuration or a fallback and fetches
 * an access token. It then builds the API context and request from those resolved values and
 * awaits the client. Validation, request, cancellation and any other exception are each caught and
 * mapped to an exit code, so callers get a result object rather than an exception. Only the last
 * case is logged.
 */
using System.Net.Http.Json;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Marketplace;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>Handles <c>marketplace listings execution update</c> command execution.</summary>
public sealed class MarketplaceListingExecutionCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly IMarketplaceListingExecutionApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<MarketplaceListingExecutionCommandHandler> _logger;

    public MarketplaceListingExecutionCommandHandler(
        IConfiguration configuration,
        IMarketplaceListingExecutionApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<MarketplaceListingExecutionCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    public async Task<MarketplaceListingExecutionCommandResult> ExecuteAsync(
        MarketplaceListingExecutionCliOptions options,
        CancellationToken ct)
    {
        try
        {
            // Resolution sits inside the try, so its validation exceptions, including rewrapped
            // token errors, come back as ValidationError (1) instead of escaping.
            var resolved = ResolveOptions(options);
            var context = new MarketplaceListingExecutionApiContext(
                resolved.ApiBaseUri,
                resolved.TenantId,
                resolved.ListingId,
                resolved.AccessToken);

            var request = new MarketplaceListingExecutionCliRequest
            {
                Execution = resolved.Execution
            };

            var draft = await _apiClient
                .UpdateExecutionAsync(context, request, ct)
                .ConfigureAwait(false);

            // On success Message is set and ErrorMessage stays unset. ResolvedOptions echoes the
            // values actually used, including fallbacks taken from configuration.
            return new MarketplaceListingExecutionCommandResult
            {
                ExitCode = (int)ExitCode.Success,
                ResolvedOptions = resolved,
                Draft = draft,
                Message = "Listing execution updated."
            };
        }
        catch (MarketplaceListingExecutionCliValidationException ex)
        {
            return new MarketplaceListingExecutionCommandResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (MarketplaceListingExecutionCliRequestException ex)
        {
            // Only this path carries ErrorDetail, taken from the client's request exception.
            return new MarketplaceListingExecutionCommandResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general Exception handler, so it maps to
            // UnexpectedError (3) without being logged.
            return new MarketplaceListingExecutionCommandResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Marketplace listing execution command cancelled."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error executing marketplace listing execution command.");

            return new MarketplaceListingExecutionCommandResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = $"Unexpected error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// These values are cast to int into each result's ExitCode. ValidationError covers missing or
    /// malformed inputs and token configuration failures, and RequestFailed covers the client's
    /// request exception.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }

    private ResolvedMarketplaceListingExecutionOptions ResolveOptions(
        MarketplaceListingExecutionCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var command = options.Command;
        // The workspace is resolved first because both the tenant fallback and the token lookup
        // depend on it.
        var workspaceId = ResolveWorkspaceId(options);
        var tenantId = ResolveTenantId(options, workspaceId);
        var listingId = ResolveListingId(options.ListingId);
        var apiBaseUri = ResolveApiBaseUri(options);
        var execution = ResolveExecution(options);

        // The token is fetched only after every other value resolves, so input errors are reported
        // before token configuration errors. The provider's configuration exception is rewrapped
        // so it yields ValidationError rather than UnexpectedError.
        string accessToken;
        try
        {
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new MarketplaceListingExecutionCliValidationException(ex.Message);
        }

        return new ResolvedMarketplaceListingExecutionOptions
        {
            Command = command,
            WorkspaceId = workspaceId,
            TenantId = tenantId,
            ListingId = listingId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            Execution = execution
        };
    }

    private Guid ResolveWorkspaceId(MarketplaceListingExecutionCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        // The ?? operator falls back only when the first key is absent. If WORKSPACE__ID holds
        // "abc" while WelsaTo__Workspace__Id holds a valid GUID, "abc" is chosen, fails TryParse,
        // and the method throws.
        var configured = _configuration["WORKSPACE__ID"]
            ?? _configuration["WelsaTo__Workspace__Id"];

        if (!string.IsNullOrWhiteSpace(configured) &&
            Guid.TryParse(configured, out var parsed))
        {
            return parsed;
        }

        throw new MarketplaceListingExecutionCliValidationException(
            "WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    private Guid ResolveTenantId(MarketplaceListingExecutionCliOptions options, Guid workspaceId)
    {
        if (options.TenantId.HasValue)
        {
            return options.TenantId.Value;
        }

        // This uses the same two-key lookup as the workspace, but an absent or unparsable tenant
        // never fails.
        var configured = _configuration["TENANT__ID"]
            ?? _configuration["WelsaTo__Tenant__Id"];

        if (!string.IsNullOrWhiteSpace(configured) &&
            Guid.TryParse(configured, out var parsed))
        {
            return parsed;
        }

        // With no usable tenant, the workspace GUID doubles as the tenant GUID.
        return workspaceId;
    }

    private static string ResolveListingId(string listingId)
    {
        // Whitespace-only input counts as missing, and surrounding spaces are trimmed, so " abc "
        // becomes "abc".
        if (!string.IsNullOrWhiteSpace(listingId))
        {
            return listingId.Trim();
        }

        throw new MarketplaceListingExecutionCliValidationException(
            "ListingId is required. Supply --listing-id.");
    }

    private Uri ResolveApiBaseUri(MarketplaceListingExecutionCliOptions options)
    {
        // A malformed or relative URL on the command line fails; without one, configuration is
        // tried next.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) &&
            Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var uri))
        {
            return uri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new MarketplaceListingExecutionCliValidationException("--api-base-url must be an absolute URI.");
        }

        var configured = _configuration["API__BASE_URL"]
            ?? _configuration["WelsaTo__Api__BaseUrl"];

        if (!string.IsNullOrWhiteSpace(configured) &&
            Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var fromConfig))
        {
            return fromConfig;
        }

        return new Uri("https://localhost:5001", UriKind.Absolute);
    }

    private static MarketplaceAgentExecution ResolveExecution(
        MarketplaceListingExecutionCliOptions options)
    {
        // Containerized must be explicitly true or false. The optional text fields become null
        // when blank, so an all-space runtime is sent as no runtime at all.
        if (!options.Containerized.HasValue)
        {
            throw new MarketplaceListingExecutionCliValidationException(
                "Containerization flag is required. Supply --containerized true|false.");
        }

        return new MarketplaceAgentExecution
        {
            Containerized = options.Containerized.Value,
            DefaultRuntime = string.IsNullOrWhiteSpace(options.DefaultRuntime)
                ? null
                : options.DefaultRuntime.Trim(),
            SandboxNotes = string.IsNullOrWhiteSpace(options.SandboxNotes)
                ? null
                : options.SandboxNotes.Trim()
        };
    }
}
