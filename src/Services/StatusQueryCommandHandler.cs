/*
 * Turns status-query CLI options into one API call and a numeric outcome. ExecuteAsync resolves
 * every option, taking each from the command line, then configuration, then a built-in default
 * where one exists. It then builds the request payload and passes it to the API client. The
 * resolve steps report bad input by throwing StatusQueryCliValidationException, which maps to exit
 * code 1; request failures map to 2, and cancellation or any other exception maps to 3. The
 * resolved options travel back with a successful response so the output step can use them.
 */
using System.Globalization;

using WelsaTo.Cli.Models;
using WelsaTo.Core.StatusQueries;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Executes the status-query CLI command against the API.
/// </summary>
public class StatusQueryCommandHandler
{
  /// <summary>
  /// Defines deterministic process exit codes for status-query command outcomes.
  /// </summary>
  public enum ExitCode
  {
    /// <summary>
    /// Command completed successfully.
    /// </summary>
    Success = 0,

    /// <summary>
    /// Input validation failed.
    /// </summary>
    ValidationError = 1,

    /// <summary>
    /// API request failed.
    /// </summary>
    RequestFailed = 2,

    /// <summary>
    /// Unexpected local failure occurred.
    /// </summary>
    UnexpectedError = 3
  }

  private readonly IConfiguration configuration;
  private readonly IStatusQueryApiClient apiClient;
  private readonly WorkspaceAccessTokenProvider tokenProvider;
  private readonly ILogger<StatusQueryCommandHandler> logger;

  /// <summary>
  /// Initializes a new instance of the <see cref="StatusQueryCommandHandler"/> class.
  /// </summary>
  /// <param name="configuration">CLI configuration.</param>
  /// <param name="apiClient">Status-query API client.</param>
  /// <param name="tokenProvider">Workspace token provider.</param>
  /// <param name="logger">Handler logger.</param>
  public StatusQueryCommandHandler(
      IConfiguration configuration,
      IStatusQueryApiClient apiClient,
      WorkspaceAccessTokenProvider tokenProvider,
      ILogger<StatusQueryCommandHandler> logger
  )
  {
    this.configuration = configuration;
    this.apiClient = apiClient;
    this.tokenProvider = tokenProvider;
    this.logger = logger;
  }

  /// <summary>
  /// Executes a status-query command request.
  /// </summary>
  /// <param name="options">Requested CLI options.</param>
  /// <param name="ct">Cancellation token.</param>
  /// <returns>Execution result.</returns>
  public async Task<StatusQueryCliResult> ExecuteAsync(StatusQueryCliOptions options, CancellationToken ct)
  {
    try
    {
      // Resolution must finish before the request is built, because the token lookup needs the
      // resolved workspace id and any validation failure must stop the call from being sent.
      var resolved = ResolveOptions(options);
      var request = BuildApiRequest(resolved);
      var response = await apiClient.ExecuteAsync(request, ct).ConfigureAwait(false);

      return new StatusQueryCliResult
      {
        ExitCode = (int)ExitCode.Success,
        Response = response,
        ResolvedOptions = resolved
      };
    }
    catch (StatusQueryCliValidationException ex)
    {
      // Only the message reaches the caller; validation failures are treated as input errors and
      // are not logged.
      return new StatusQueryCliResult
      {
        ExitCode = (int)ExitCode.ValidationError,
        ErrorMessage = ex.Message
      };
    }
    catch (StatusQueryCliRequestException ex)
    {
      // Request failures also carry the exception's Detail, which the other outcomes leave unset.
      return new StatusQueryCliResult
      {
        ExitCode = (int)ExitCode.RequestFailed,
        ErrorMessage = ex.Message,
        ErrorDetail = ex.Detail
      };
    }
    catch (OperationCanceledException)
    {
      // Cancellation shares exit code 3 with unexpected failures but gets its own fixed message
      // and no log entry.
      return new StatusQueryCliResult
      {
        ExitCode = (int)ExitCode.UnexpectedError,
        ErrorMessage = "Status query cancelled."
      };
    }
    catch (Exception ex)
    {
      // This runs only for exceptions not matched above, so it is the one path that writes to the
      // log before returning code 3.
      logger.LogError(ex, "Unexpected error executing status query CLI command.");
      return new StatusQueryCliResult
      {
        ExitCode = (int)ExitCode.UnexpectedError,
        ErrorMessage = "Unexpected error: " + ex.Message
      };
    }
  }

  /// <summary>
  /// Options resolve in a fixed order, so when several are invalid the reported failure is the
  /// first in this sequence: query text, workspace, actor, API base URL, token, then output format.
  /// </summary>
  private ResolvedStatusQueryOptions ResolveOptions(StatusQueryCliOptions options)
  {
    ArgumentNullException.ThrowIfNull(options);

    // A null query text counts as missing, like a blank one.
    var queryText = options.QueryText?.Trim();
    if (string.IsNullOrWhiteSpace(queryText))
    {
      throw new StatusQueryCliValidationException("Query text is required.");
    }

    var workspaceId = ResolveWorkspaceId(options);
    var actorId = ResolveActorId(options);
    var actorRoles = ResolveActorRoles(options);
    var surface = ResolveSurface(options);
    var explicitIntentId = NormalizeOptional(options.ExplicitIntentId);
    var parameters = ResolveParameters(options);
    var apiBaseUri = ResolveApiBaseUri(options);

    string accessToken;
    try
    {
      // The explicit token, if any, and the resolved workspace id go to the provider. Its
      // configuration error is rethrown as a validation error so it yields exit code 1 rather than
      // 3.
      accessToken = tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
    }
    catch (WorkspaceAccessTokenConfigurationException ex)
    {
      throw new StatusQueryCliValidationException(ex.Message);
    }

    var outputFormat = ResolveOutputFormat(options);

    return new ResolvedStatusQueryOptions
    {
      WorkspaceId = workspaceId,
      ActorId = actorId,
      ActorRoles = actorRoles,
      Surface = surface,
      ExplicitIntentId = explicitIntentId,
      Parameters = parameters,
      ApiBaseUri = apiBaseUri,
      AccessToken = accessToken,
      OutputFormat = outputFormat,
      QueryText = queryText
    };
  }

  /// <summary>
  /// The --workspace-id value wins. Otherwise WORKSPACE__ID must parse as a GUID, and a missing or
  /// malformed value both fail validation.
  /// </summary>
  private Guid ResolveWorkspaceId(StatusQueryCliOptions options)
  {
    if (options.WorkspaceId.HasValue)
    {
      return options.WorkspaceId.Value;
    }

    var configurationWorkspaceId = configuration["WORKSPACE__ID"];
    if (!Guid.TryParse(configurationWorkspaceId, out var workspaceId))
    {
      throw new StatusQueryCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    return workspaceId;
  }

  /// <summary>
  /// Same precedence as the workspace id; a whitespace-only option counts as absent and falls
  /// through to configuration.
  /// </summary>
  private string ResolveActorId(StatusQueryCliOptions options)
  {
    if (!string.IsNullOrWhiteSpace(options.ActorId))
    {
      return options.ActorId.Trim();
    }

    var configurationActorId = configuration["ACTOR__ID"];
    if (string.IsNullOrWhiteSpace(configurationActorId))
    {
      throw new StatusQueryCliValidationException("ActorId is required. Supply --actor-id or WELSATO__ACTOR__ID.");
    }

    return configurationActorId.Trim();
  }

  /// <summary>
  /// Roles from the command line and from configuration are merged rather than one overriding the
  /// other. The set ignores case, so 'Admin' from the options plus an ACTOR__ROLES value of 'admin,
  /// ops' gives two roles, Admin and ops.
  /// </summary>
  private List<string> ResolveActorRoles(StatusQueryCliOptions options)
  {
    var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    if (options.ActorRoles is { Count: > 0 })
    {
      foreach (var role in options.ActorRoles)
      {
        if (!string.IsNullOrWhiteSpace(role))
        {
          roles.Add(role.Trim());
        }
      }
    }

    var rolesText = configuration["ACTOR__ROLES"];
    if (!string.IsNullOrWhiteSpace(rolesText))
    {
      var split = rolesText.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
      foreach (var role in split)
      {
        roles.Add(role);
      }
    }

    return roles.Count == 0 ? [] : [.. roles];
  }

  private string ResolveSurface(StatusQueryCliOptions options)
  {
    if (!string.IsNullOrWhiteSpace(options.Surface))
    {
      return options.Surface.Trim();
    }

    var configurationSurface = configuration["STATUS__SURFACE"];
    if (!string.IsNullOrWhiteSpace(configurationSurface))
    {
      return configurationSurface.Trim();
    }

    // The fixed fallback means the payload never carries an empty surface.
    return "cli.status";
  }

  /// <summary>
  /// Configuration children under STATUS__PARAMETERS load first, then each command-line entry
  /// overwrites any key that matches it ignoring case.
  /// </summary>
  private Dictionary<string, string?> ResolveParameters(StatusQueryCliOptions options)
  {
    var parameters = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

    foreach (var section in configuration.GetSection("STATUS__PARAMETERS").GetChildren())
    {
      if (string.IsNullOrWhiteSpace(section.Key))
      {
        continue;
      }

      parameters[section.Key.Trim()] = NormalizeOptional(section.Value);
    }

    if (options.Parameters is null || options.Parameters.Count == 0)
    {
      return parameters;
    }

    foreach (var entry in options.Parameters)
    {
      if (string.IsNullOrWhiteSpace(entry))
      {
        continue;
      }

      // Splits at the first '=', so 'filter=a=b' yields key 'filter' and value 'a=b'. An entry
      // with no '=', such as 'verbose', becomes a key with a null value.
      var separatorIndex = entry.IndexOf('=');
      if (separatorIndex < 0)
      {
        parameters[entry.Trim()] = null;
        continue;
      }

      var key = entry[..separatorIndex].Trim();
      // Entries like '=x' that have no key are dropped.
      if (string.IsNullOrWhiteSpace(key))
      {
        continue;
      }

      var value = entry[(separatorIndex + 1)..].Trim();
      // 'region=' stores null rather than an empty string.
      parameters[key] = string.IsNullOrWhiteSpace(value) ? null : value;
    }

    return parameters;
  }

  private Uri ResolveApiBaseUri(StatusQueryCliOptions options)
  {
    // An explicit URL that fails to parse as absolute is reported; without one, configuration
    // or the default is used.
    if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var explicitBase))
    {
      return explicitBase;
    }

    if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
    {
      throw new StatusQueryCliValidationException("--api-base-url must be an absolute URI.");
    }

    // A configured value that does not parse as an absolute URI is passed over and the default
    // below is used; only the command-line value is reported as invalid.
    var configurationApiBase = configuration["API__BASE_URL"];
    if (!string.IsNullOrWhiteSpace(configurationApiBase) && Uri.TryCreate(configurationApiBase.Trim(), UriKind.Absolute, out var configuredBase))
    {
      return configuredBase;
    }

    const string defaultBase = "https://localhost:5001";
    if (!Uri.TryCreate(defaultBase, UriKind.Absolute, out var resolvedDefault))
    {
      throw new StatusQueryCliValidationException("Unable to determine a valid API base URL.");
    }

    return resolvedDefault;
  }

  /// <summary>
  /// The command-line format wins over OUTPUT__FORMAT. Matching ignores case, an absent value means
  /// table, and anything other than table or json fails validation.
  /// </summary>
  private StatusQueryOutputFormat ResolveOutputFormat(StatusQueryCliOptions options)
  {
    var normalized = NormalizeOptional(options.OutputFormat);
    if (string.IsNullOrWhiteSpace(normalized))
    {
      normalized = NormalizeOptional(configuration["OUTPUT__FORMAT"]);
    }

    return normalized?.ToLower(CultureInfo.InvariantCulture) switch
    {
      null or "table" => StatusQueryOutputFormat.Table,
      "json" => StatusQueryOutputFormat.Json,
      _ => throw new StatusQueryCliValidationException("Unsupported output format. Use 'table' or 'json'.")
    };
  }

  /// <summary>
  /// Roles and parameters are copied into new collections, so the payload does not share them with
  /// the resolved options returned to the caller. The timestamp is taken in UTC at build time.
  /// </summary>
  private static StatusQueryApiRequest BuildApiRequest(ResolvedStatusQueryOptions resolved)
  {
    var payload = new StatusQueryRequestDto
    {
      ActorId = resolved.ActorId,
      ActorRoles = [.. resolved.ActorRoles],
      Surface = resolved.Surface,
      ExplicitIntentId = resolved.ExplicitIntentId,
      Parameters = new Dictionary<string, string?>(resolved.Parameters, StringComparer.OrdinalIgnoreCase),
      QueryText = resolved.QueryText,
      Timestamp = DateTimeOffset.UtcNow
    };

    return new StatusQueryApiRequest
    {
      ApiBaseUri = resolved.ApiBaseUri,
      WorkspaceId = resolved.WorkspaceId,
      AccessToken = resolved.AccessToken,
      Payload = payload
    };
  }

  /// <summary>
  /// Null, empty and whitespace-only input all collapse to null and anything else is trimmed,
  /// giving one form for 'not supplied'.
  /// </summary>
  private static string? NormalizeOptional(string? value)
  {
    return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
  }
}
