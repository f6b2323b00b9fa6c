/*
 * Reads and writes a workspace's notification routing rule set over HTTP, and runs the CLI export
 * and apply commands on top of that. The handler resolves each setting in turn: the command-line
 * value first, then configuration keys, then a default. It then obtains an access token and calls
 * the API client. Apply sends a PUT and then a GET, so the returned configuration reflects what
 * the server stored. Failures travel as NotificationRoutingCliException subtypes, and ExecuteAsync
 * turns them into results with exit codes. Only unexpected exceptions are logged.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Notifications;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

public sealed class NotificationRoutingApiClient : INotificationRoutingApiClient
{
    /// <summary>
    /// ApplyHeaders clears the User-Agent before adding this value, so it is the only product token
    /// sent.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Case-insensitive matching lets camelCase response properties bind to the model's property
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The HttpClient is supplied by the caller and is not disposed by this class.
    /// </summary>
    public NotificationRoutingApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// A non-success status throws, with the response body as Detail (null when blank). An empty
    /// body yields NotificationRoutingRuleSet.Empty; otherwise the JSON is deserialized and
    /// EnsureDefaults is applied.
    /// </summary>
    public async Task<NotificationRoutingRuleSet> GetRuleSetAsync(NotificationRoutingApiContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The path is relative, so it is appended to a base path that ends in "/".
        var requestUri = new Uri(context.ApiBaseUri, $"admin/workspaces/{context.WorkspaceId:D}/notifications/routing");
        using var message = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(message, context.AccessToken);

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new NotificationRoutingCliRequestException(
                $"Notification routing request failed with {(int)response.StatusCode} {response.StatusCode}.",
                string.IsNullOrWhiteSpace(errorContent) ? null : errorContent,
                response.StatusCode);
        }

        // ContentLength is null when no length header is present, so `is 0` is false then and the
        // body is read and checked below instead.
        if (response.Content.Headers.ContentLength is 0)
        {
            return NotificationRoutingRuleSet.Empty;
        }

        var payload = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(payload))
        {
            return NotificationRoutingRuleSet.Empty;
        }

        // A body of JSON null deserializes to null, which throws even though the status was a
        // success; the raw payload is kept as Detail.
        var ruleSet = JsonSerializer.Deserialize<NotificationRoutingRuleSet>(payload, SerializerOptions);
        if (ruleSet is null)
        {
            throw new NotificationRoutingCliRequestException(
                "Notification routing request returned an empty payload.",
                payload,
                response.StatusCode);
        }

        ruleSet.EnsureDefaults();
        return ruleSet;
    }

    /// <summary>
    /// Sends the rule set with a PUT to the same route used by GetRuleSetAsync. EnsureDefaults runs
    /// before serialization, and a successful response body is ignored.
    /// </summary>
    public async Task SaveRuleSetAsync(NotificationRoutingApiContext context, NotificationRoutingRuleSet ruleSet, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(ruleSet);

        var requestUri = new Uri(context.ApiBaseUri, $"admin/workspaces/{context.WorkspaceId:D}/notifications/routing");
        ruleSet.EnsureDefaults();

        // JsonContent.Create without options uses the web serializer defaults, so property names
        // are written in camelCase.
        using var message = new HttpRequestMessage(HttpMethod.Put, requestUri)
        {
            Content = JsonContent.Create(ruleSet)
        };

        ApplyHeaders(message, context.AccessToken);

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new NotificationRoutingCliRequestException(
                $"Notification routing update failed with {(int)response.StatusCode} {response.StatusCode}.",
                string.IsNullOrWhiteSpace(detail) ? null : detail,
                response.StatusCode);
        }
    }

    /// <summary>
    /// Accept is set to JSON on every request. Authorization is added only for a non-blank token;
    /// otherwise the request is sent without it.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage message, string accessToken)
    {
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }
}

/// <summary>
/// Common base type, so one catch can handle both the request and the validation failures below.
/// </summary>
public class NotificationRoutingCliException : Exception
{
    public NotificationRoutingCliException()
    {
    }

    public NotificationRoutingCliException(string message)
        : base(message)
    {
    }

    public NotificationRoutingCliException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Detail holds the response text or the payload that failed, and StatusCode holds the HTTP status
/// of that response.
/// </summary>
public sealed class NotificationRoutingCliRequestException : NotificationRoutingCliException
{
    public NotificationRoutingCliRequestException(string message, string? detail, System.Net.HttpStatusCode statusCode)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string? Detail { get; }

    public System.Net.HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Used for bad input, bad configuration or a bad file; ExecuteAsync maps it to exit code 1.
/// </summary>
public sealed class NotificationRoutingCliValidationException : NotificationRoutingCliException
{
    public NotificationRoutingCliValidationException(string message)
        : base(message)
    {
    }
}

public class NotificationRoutingCommandHandler
{
    private readonly IConfiguration _configuration;
    private readonly INotificationRoutingApiClient _apiClient;
    private readonly INotificationCatalog _catalog;
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<NotificationRoutingCommandHandler> _logger;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public NotificationRoutingCommandHandler(
        IConfiguration configuration,
        INotificationRoutingApiClient apiClient,
        INotificationCatalog catalog,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<NotificationRoutingCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _catalog = catalog;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>
    /// Exceptions are converted to results rather than rethrown. This includes
    /// ArgumentNullException from a null options value, which lands in the general catch.
    /// Validation is caught before request errors because both derive from the same base.
    /// Cancellation, including an HttpClient timeout surfacing as TaskCanceledException, gets exit
    /// code 3 with a fixed message.
    /// </summary>
    public async Task<NotificationRoutingCliResult> ExecuteAsync(NotificationRoutingCliOptions options, CancellationToken ct)
    {
        try
        {
            var resolved = ResolveOptions(options);
            var context = new NotificationRoutingApiContext(resolved.WorkspaceId, resolved.ApiBaseUri, resolved.AccessToken);

            switch (resolved.Command)
            {
                case NotificationRoutingCommand.Export:
                {
                    var ruleSet = await _apiClient.GetRuleSetAsync(context, ct).ConfigureAwait(false);
                    var configuration = BuildConfiguration(ruleSet);
                    return new NotificationRoutingCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Configuration = configuration,
                        ResolvedOptions = resolved
                    };
                }

                case NotificationRoutingCommand.Apply:
                {
                    // The file is loaded before any network call, so a missing or invalid file
                    // fails with exit code 1 without contacting the API.
                    var ruleSet = LoadRuleSetFromFile(resolved);
                    await _apiClient.SaveRuleSetAsync(context, ruleSet, ct).ConfigureAwait(false);
                    // Reading the set back after saving makes the output show what the server
                    // holds, not the local file.
                    var refreshed = await _apiClient.GetRuleSetAsync(context, ct).ConfigureAwait(false);
                    var configuration = BuildConfiguration(refreshed);

                    return new NotificationRoutingCliResult
                    {
                        ExitCode = (int)ExitCode.Success,
                        Configuration = configuration,
                        ResolvedOptions = resolved,
                        Message = "Routing policies updated."
                    };
                }

                // Reached only if Command holds a value other than Export or Apply.
                default:
                    throw new NotificationRoutingCliValidationException("Unsupported notification routing command.");
            }
        }
        catch (NotificationRoutingCliValidationException ex)
        {
            return new NotificationRoutingCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (NotificationRoutingCliRequestException ex)
        {
            return new NotificationRoutingCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            return new NotificationRoutingCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Notification routing command cancelled."
            };
        }
        catch (Exception ex)
        {
            // This is the only branch that logs; the other failures are reported only through the
            // result.
            _logger.LogError(ex, "Unexpected error executing notification routing command.");
            return new NotificationRoutingCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Unexpected error: " + ex.Message
            };
        }
    }

    /// <summary>
    /// The workspace id is resolved before the token because the token provider takes it as an
    /// argument. Output format and file path are resolved last, so an earlier failure reports
    /// first.
    /// </summary>
    private ResolvedNotificationRoutingOptions ResolveOptions(NotificationRoutingCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var command = options.Command;

        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);

        string accessToken;
        try
        {
            // A configuration exception from the token provider is rethrown as a validation error,
            // keeping only its message, so it maps to exit code 1.
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new NotificationRoutingCliValidationException(ex.Message);
        }

        var format = ResolveOutputFormat(options);
        var filePath = ResolveFilePath(command, options);

        return new ResolvedNotificationRoutingOptions
        {
            Command = command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            OutputFormat = format,
            FilePath = filePath
        };
    }

    /// <summary>
    /// The option wins. Otherwise the WORKSPACE__ID configuration value is used if it parses as a
    /// GUID; an unparseable value is treated as absent.
    /// </summary>
    private Guid ResolveWorkspaceId(NotificationRoutingCliOptions options)
    {
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        if (Guid.TryParse(_configuration["WORKSPACE__ID"], out var configured))
        {
            return configured;
        }

        throw new NotificationRoutingCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    private Uri ResolveApiBaseUri(NotificationRoutingCliOptions options)
    {
        // A command-line URL that is not absolute is an error; without one, configuration is tried
        // next.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var supplied))
        {
            return supplied;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new NotificationRoutingCliValidationException("--api-base-url must be an absolute URI.");
        }

        // Unlike the command-line value, a configured value that is not absolute is skipped
        // without error and the localhost default is used.
        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var parsedConfigured))
        {
            return parsedConfigured;
        }

        if (!Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var fallback))
        {
            throw new NotificationRoutingCliValidationException("Unable to determine a valid API base URL.");
        }

        return fallback;
    }

    /// <summary>
    /// The lookup order is the option, then NOTIFICATIONS__OUTPUT__FORMAT, then OUTPUT__FORMAT,
    /// then json. Values are trimmed and lowercased, so " Table " selects Table. Configuration
    /// values are validated only here.
    /// </summary>
    private NotificationRoutingOutputFormat ResolveOutputFormat(NotificationRoutingCliOptions options)
    {
        var supplied = NormalizeOptional(options.OutputFormat);
        if (string.IsNullOrWhiteSpace(supplied))
        {
            supplied = NormalizeOptional(_configuration["NOTIFICATIONS__OUTPUT__FORMAT"]);
        }

        if (string.IsNullOrWhiteSpace(supplied))
        {
            supplied = NormalizeOptional(_configuration["OUTPUT__FORMAT"]);
        }

        return supplied?.ToLower(System.Globalization.CultureInfo.InvariantCulture) switch
        {
            null => NotificationRoutingOutputFormat.Json,
            "json" => NotificationRoutingOutputFormat.Json,
            "table" => NotificationRoutingOutputFormat.Table,
            _ => throw new NotificationRoutingCliValidationException("Unsupported output format. Use 'json' or 'table'.")
        };
    }

    /// <summary>
    /// For Export the path is returned as given, possibly null or relative. For Apply it falls back
    /// to NOTIFICATIONS__ROUTING__FILE and is made absolute against the current working directory.
    /// </summary>
    private string? ResolveFilePath(NotificationRoutingCommand command, NotificationRoutingCliOptions options)
    {
        var supplied = NormalizeOptional(options.FilePath);

        if (command != NotificationRoutingCommand.Apply)
        {
            return supplied;
        }

        if (string.IsNullOrWhiteSpace(supplied))
        {
            supplied = NormalizeOptional(_configuration["NOTIFICATIONS__ROUTING__FILE"]);
        }

        if (string.IsNullOrWhiteSpace(supplied))
        {
            throw new NotificationRoutingCliValidationException("A routing rule set file path is required. Supply --file or WELSATO__NOTIFICATIONS__ROUTING__FILE.");
        }

        return Path.GetFullPath(supplied);
    }

    /// <summary>
    /// An empty file, a JSON null, I/O or access errors, and malformed JSON all become validation
    /// errors. Other exceptions reach ExecuteAsync's general catch.
    /// </summary>
    private static NotificationRoutingRuleSet LoadRuleSetFromFile(ResolvedNotificationRoutingOptions resolved)
    {
        if (string.IsNullOrWhiteSpace(resolved.FilePath))
        {
            throw new NotificationRoutingCliValidationException("A routing rule set file path must be supplied.");
        }

        try
        {
            var payload = File.ReadAllText(resolved.FilePath);
            if (string.IsNullOrWhiteSpace(payload))
            {
                throw new NotificationRoutingCliValidationException("Routing rule set file is empty.");
            }

            var ruleSet = JsonSerializer.Deserialize<NotificationRoutingRuleSet>(payload, SerializerOptions);
            if (ruleSet is null)
            {
                throw new NotificationRoutingCliValidationException("Unable to deserialize routing rule set from the supplied file.");
            }

            ruleSet.EnsureDefaults();
            return ruleSet;
        }
        catch (NotificationRoutingCliValidationException)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new NotificationRoutingCliValidationException($"Failed to read routing rule set file '{resolved.FilePath}': {ex.Message}");
        }
        catch (JsonException ex)
        {
            throw new NotificationRoutingCliValidationException($"Routing rule set JSON is invalid: {ex.Message}");
        }
    }

    /// <summary>
    /// Pairs the full notification catalog with the rule set; a null set is replaced with Empty
    /// before EnsureDefaults.
    /// </summary>
    private NotificationRoutingConfiguration BuildConfiguration(NotificationRoutingRuleSet ruleSet)
    {
        ruleSet ??= NotificationRoutingRuleSet.Empty;
        ruleSet.EnsureDefaults();

        var catalog = _catalog.GetAll();
        return new NotificationRoutingConfiguration(catalog, ruleSet);
    }

    /// <summary>
    /// Blank input becomes null, so the `??` and switch fallbacks above treat it as not supplied.
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Cancellation shares code 3 with unexpected errors.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }
}
