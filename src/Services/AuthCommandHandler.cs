/*
 * Runs the auth subcommands. Login saves or updates a named profile in the CLI profile store, use
 * changes the default profile, profiles lists stored profiles with their default and active flags,
 * and current asks the API for the context behind the resolved workspace and token. Each handler
 * reads inputs from options first and configuration second, and rejects bad input by throwing
 * AuthCliValidationException. ExecuteAsync catches the handlers' exceptions and turns them into an
 * AuthCliResult with a numeric exit code and message.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Handles the lifecycle of auth commands, including profile persistence and context validation.
/// </summary>
public sealed class AuthCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly IAuthContextApiClient _apiClient;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly CliProfileStore _profileStore;
    private readonly ILogger<AuthCommandHandler> _logger;

    public AuthCommandHandler(
        IConfiguration configuration,
        IAuthContextApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        CliProfileStore profileStore,
        ILogger<AuthCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _profileStore = profileStore;
        _logger = logger;
    }

    public async Task<AuthCliResult> ExecuteAsync(AuthCliOptions options, CancellationToken ct)
    {
        try
        {
            // Unknown commands throw inside the try, so they reach the validation catch and return
            // exit code 1.
            return options.Command switch
            {
                AuthCommand.Login => await HandleLoginAsync(options, ct).ConfigureAwait(false),
                AuthCommand.Use => await HandleUseAsync(options, ct).ConfigureAwait(false),
                AuthCommand.Profiles => await HandleProfilesAsync(options, ct).ConfigureAwait(false),
                AuthCommand.Current => await HandleCurrentAsync(options, ct).ConfigureAwait(false),
                _ => throw new AuthCliValidationException("Unsupported auth command.")
            };
        }
        catch (AuthCliValidationException ex)
        {
            return new AuthCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (AuthCliRequestException ex)
        {
            // API failures map to exit code 2 and carry the response detail. The status code is
            // not copied into the result.
            return new AuthCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (CliProfileStoreException ex)
        {
            // Profile file problems are treated as input errors and share exit code 1 with
            // validation.
            return new AuthCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler, so it returns exit code 3 without
            // being logged as an error.
            return new AuthCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Auth command cancelled."
            };
        }
        catch (Exception ex)
        {
            // Only unforeseen exceptions are logged; their message is still returned to the
            // caller.
            _logger.LogError(ex, "Unexpected error executing auth command.");
            return new AuthCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = $"Unexpected error: {ex.Message}"
            };
        }
    }

    private async Task<AuthCliResult> HandleLoginAsync(AuthCliOptions options, CancellationToken ct)
    {
        // Profile name, workspace and token are required. If any is missing, the method throws
        // before the profile file is loaded, so nothing is written.
        var profileName = NormalizeRequired(options.ProfileName, "--profile");
        var workspaceId = ResolveWorkspaceId(options);
        var accessToken = NormalizeRequired(options.AccessToken, "--access-token");
        // Falls back to the API__BASE_URL configuration value when no option is given.
        var apiBaseUrl = NormalizeOptional(options.ApiBaseUrl) ?? _configuration["API__BASE_URL"];
        var actorId = NormalizeOptional(options.ActorId);

        var document = await _profileStore.LoadAsync(ct).ConfigureAwait(false);
        // If the store's lookup returns an existing key, the entry is updated under that stored
        // name. Otherwise the name as typed becomes a new key.
        var resolvedProfileName = _profileStore.FindProfileKey(document.Profiles, profileName) ?? profileName;

        if (!document.Profiles.TryGetValue(resolvedProfileName, out var existingEntry))
        {
            existingEntry = new CliProfileEntry();
        }

        // An existing entry is changed in place, so roles keep their saved values when none are
        // given. WorkspaceId, token, ApiBaseUrl and ActorId are always overwritten, even with
        // null. The "D" format writes the GUID as 32 hex digits with hyphens.
        existingEntry.WorkspaceId = workspaceId.ToString("D", CultureInfo.InvariantCulture);
        existingEntry.AccessToken = accessToken;
        // Normalized again because the configuration fallback may be blank or padded; a blank
        // value is stored as null.
        existingEntry.ApiBaseUrl = NormalizeOptional(apiBaseUrl);
        existingEntry.ActorId = actorId;

        // Roles replace the saved list only when at least one was passed. Blanks are dropped,
        // values are trimmed, and case-insensitive duplicates are removed, keeping the first: ["
        // admin", "Admin", ""] becomes ["admin"].
        if (options.ActorRoles.Count > 0)
        {
            existingEntry.ActorRoles = options.ActorRoles
                .Where(role => !string.IsNullOrWhiteSpace(role))
                .Select(role => role.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        document.Profiles[resolvedProfileName] = existingEntry;

        // The default profile changes only when requested; otherwise any previous default is kept.
        if (options.SetDefault)
        {
            document.DefaultProfile = resolvedProfileName;
        }

        await _profileStore.SaveAsync(document, ct).ConfigureAwait(false);

        var path = _profileStore.ResolveProfilePath() ?? "profile file";
        var defaultSuffix = options.SetDefault ? " and set as default" : string.Empty;

        return new AuthCliResult
        {
            ExitCode = (int)ExitCode.Success,
            Message = $"Saved profile '{resolvedProfileName}' to {path}{defaultSuffix}."
        };
    }

    private async Task<AuthCliResult> HandleUseAsync(AuthCliOptions options, CancellationToken ct)
    {
        var profileName = NormalizeRequired(options.ProfileName, "--profile");
        var document = await _profileStore.LoadAsync(ct).ConfigureAwait(false);

        // Unlike login, use never creates a profile. An unknown name is a validation error, and
        // the file is not saved.
        var resolvedProfileName = _profileStore.FindProfileKey(document.Profiles, profileName);
        if (resolvedProfileName is null)
        {
            throw new AuthCliValidationException($"Profile '{profileName}' was not found in the CLI profile file.");
        }

        document.DefaultProfile = resolvedProfileName;

        await _profileStore.SaveAsync(document, ct).ConfigureAwait(false);
        var path = _profileStore.ResolveProfilePath() ?? "profile file";

        return new AuthCliResult
        {
            ExitCode = (int)ExitCode.Success,
            Message = $"Default profile set to '{resolvedProfileName}' in {path}."
        };
    }

    private async Task<AuthCliResult> HandleProfilesAsync(AuthCliOptions options, CancellationToken ct)
    {
        var document = await _profileStore.LoadAsync(ct).ConfigureAwait(false);
        // Default and active are computed separately. Default comes from the document's
        // DefaultProfile and active from the store's resolution. Each profile is flagged for
        // either by a case-insensitive name match.
        var activeProfile = _profileStore.ResolveActiveProfileName(document);

        // Sorted case-insensitively by name, so "alpha" lists before "Beta".
        var profiles = document.Profiles
            .OrderBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair =>
            {
                var entry = pair.Value;
                return new AuthProfileSummaryDto
                {
                    ProfileName = pair.Key,
                    WorkspaceId = entry.WorkspaceId,
                    ApiBaseUrl = entry.ApiBaseUrl,
                    IsDefault = !string.IsNullOrWhiteSpace(document.DefaultProfile)
                                && pair.Key.Equals(document.DefaultProfile, StringComparison.OrdinalIgnoreCase),
                    IsActive = !string.IsNullOrWhiteSpace(activeProfile)
                               && pair.Key.Equals(activeProfile, StringComparison.OrdinalIgnoreCase)
                };
            })
            .ToList();

        // Resolved after the file is loaded; an unsupported format still ends as a validation
        // error with exit code 1.
        var resolvedFormat = ResolveOutputFormat(options);

        return new AuthCliResult
        {
            ExitCode = (int)ExitCode.Success,
            ActiveProfileName = activeProfile,
            Profiles = profiles,
            ResolvedOptions = new ResolvedAuthOptions
            {
                OutputFormat = resolvedFormat,
                ProfileName = activeProfile
            }
        };
    }

    private async Task<AuthCliResult> HandleCurrentAsync(AuthCliOptions options, CancellationToken ct)
    {
        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);

        string accessToken;
        try
        {
            // Configuration errors from token resolution are rewrapped as validation errors, so
            // they map to exit code 1 instead of 3.
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new AuthCliValidationException(ex.Message);
        }

        var query = new AuthContextApiRequest
        {
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken
        };

        // Errors from the API client propagate to the catches in ExecuteAsync.
        var context = await _apiClient.GetAsync(query, ct).ConfigureAwait(false);

        var resolvedFormat = ResolveOutputFormat(options);
        // The reported profile name comes from the PROFILE__NAME configuration value, not from the
        // profile file.
        var profileName = _configuration["PROFILE__NAME"];

        var snapshot = new AuthCurrentContextSnapshot
        {
            ProfileName = profileName,
            ApiBaseUrl = apiBaseUri.ToString(),
            WorkspaceId = context.WorkspaceId,
            SubjectId = context.SubjectId,
            Roles = context.Roles,
            Permissions = context.Permissions,
            WorkspaceName = context.WorkspaceName,
            WorkspaceSlug = context.WorkspaceSlug
        };

        var resolvedOptions = new ResolvedAuthOptions
        {
            OutputFormat = resolvedFormat,
            ProfileName = profileName,
            ApiBaseUri = apiBaseUri
        };

        return new AuthCliResult
        {
            ExitCode = (int)ExitCode.Success,
            ActiveProfileName = profileName,
            CurrentContext = snapshot,
            ResolvedOptions = resolvedOptions
        };
    }

    private Guid ResolveWorkspaceId(AuthCliOptions options)
    {
        // An explicit option takes precedence over configuration.
        if (options.WorkspaceId is Guid explicitId)
        {
            return explicitId;
        }

        var fromConfiguration = _configuration["WORKSPACE__ID"];
        // A missing or unparsable configured value is a validation error; there is no default
        // workspace.
        if (!Guid.TryParse(fromConfiguration, out var workspaceId))
        {
            throw new AuthCliValidationException(
                "WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
        }

        return workspaceId;
    }

    private Uri ResolveApiBaseUri(AuthCliOptions options)
    {
        // A base URL option that is not a valid absolute URI is an error; without one,
        // configuration and then the local default are used.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) &&
            Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var fromOptions))
        {
            return fromOptions;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new AuthCliValidationException("--api-base-url must be an absolute URI.");
        }

        // Unlike the option, an invalid configured URL is silently ignored, and the local default
        // is used instead.
        var fromConfiguration = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(fromConfiguration) &&
            Uri.TryCreate(fromConfiguration.Trim(), UriKind.Absolute, out var configuredUri))
        {
            return configuredUri;
        }

        if (!Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var fallback))
        {
            throw new AuthCliValidationException("Unable to determine a valid API base URL.");
        }

        return fallback;
    }

    private AuthOutputFormat ResolveOutputFormat(AuthCliOptions options)
    {
        var raw = NormalizeOptional(options.OutputFormat);
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = NormalizeOptional(_configuration["OUTPUT__FORMAT"]);
        }

        // Matching is case-insensitive, so "JSON" selects Json. When neither the option nor
        // configuration sets a value, the result is Table; any other value throws.
        return raw?.ToLower(CultureInfo.InvariantCulture) switch
        {
            "json" => AuthOutputFormat.Json,
            "table" or null => AuthOutputFormat.Table,
            _ => throw new AuthCliValidationException("Unsupported output format. Use 'table' or 'json'.")
        };
    }

    private static string NormalizeRequired(string? value, string optionName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new AuthCliValidationException($"Missing required option '{optionName}'.");
        }

        // Returns the trimmed value, so " dev " becomes "dev".
        return value.Trim();
    }

    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Values are cast to int for AuthCliResult.ExitCode: 1 for input and profile errors, 2 for API
    /// failures, 3 for cancellation and unexpected errors.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }
}

/// <summary>
/// Represents validation errors raised while handling auth commands.
/// </summary>
public sealed class AuthCliValidationException : Exception
{
    public AuthCliValidationException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Represents an HTTP error returned by the API.
/// </summary>
public sealed class AuthCliRequestException : Exception
{
    /// <summary>
    /// ExecuteAsync passes Detail through into the result. StatusCode is only available to code
    /// that catches this exception itself.
    /// </summary>
    public AuthCliRequestException(string message, string? detail, HttpStatusCode statusCode)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string? Detail { get; }

    public HttpStatusCode StatusCode { get; }
}
