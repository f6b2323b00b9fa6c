/*
 * Runs the integration incidents summary and export commands and reports each outcome as a result
 * carrying a numeric exit code instead of throwing. ExecuteAsync first resolves every option. Each
 * takes the command-line value first, then configuration or an environment variable, then a
 * default. It builds the API context and filter from those values and calls the API client. Export
 * also picks a destination path and writes the CSV text to disk. Exceptions from resolution, the
 * API calls and file writing all fall into one set of catch blocks that map them to ExitCode
 * values.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Executes integration incidents retrieval and export operations against the workspace API.
/// </summary>
public class IntegrationIncidentsCommandHandler
{
    /// <summary>
    /// Values are cast to int into the result. Cancellation shares UnexpectedError with
    /// unclassified failures, so the code alone does not tell them apart.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        FileWriteError = 3,
        UnexpectedError = 4
    }

    private readonly IConfiguration _configuration;
    private readonly IIntegrationIncidentsApiClient _apiClient;
    /// <summary>
    /// Its configuration exception is translated into a validation error during option resolution.
    /// </summary>
    private readonly WorkspaceAccessTokenProvider _tokenProvider;
    private readonly ILogger<IntegrationIncidentsCommandHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the integration incidents command handler.
    /// </summary>
    /// <param name="configuration">Configuration source.</param>
    /// <param name="apiClient">Integration incidents API client.</param>
    /// <param name="tokenProvider">Resolves workspace access tokens.</param>
    /// <param name="logger">Handler logger.</param>
    public IntegrationIncidentsCommandHandler(
        IConfiguration configuration,
        IIntegrationIncidentsApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<IntegrationIncidentsCommandHandler> logger)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _tokenProvider = tokenProvider;
        _logger = logger;
    }

    /// <summary>Executes the specified integration incidents command.</summary>
    public async Task<IntegrationIncidentsCliResult> ExecuteAsync(IntegrationIncidentsCliOptions options, CancellationToken ct)
    {
        try
        {
            // All resolution runs before any network call, so a bad argument ends with
            // ValidationError without contacting the API.
            var resolved = ResolveOptions(options);
            var context = new IntegrationIncidentsApiContext(resolved.WorkspaceId, resolved.ApiBaseUri, resolved.AccessToken);
            var filter = new IntegrationIncidentsFilter(resolved.Provider, resolved.ProjectKey, resolved.Hours);

            switch (resolved.Command)
            {
                case IntegrationIncidentsCommand.Summary:
                    var summary = await _apiClient.GetSummaryAsync(context, filter, ct).ConfigureAwait(false);
                    return new IntegrationIncidentsCliResult { ExitCode = (int)ExitCode.Success, Summary = summary, ResolvedOptions = resolved };

                case IntegrationIncidentsCommand.Export:
                    var export = await _apiClient.DownloadExportAsync(context, filter, ct).ConfigureAwait(false);
                    // Runs after the download because the fallback name comes from the response
                    // headers.
                    var destination = ResolveExportPath(export.FileName, resolved.FilePath);
                    await WriteFileAsync(destination, export.Content, ct).ConfigureAwait(false);
                    return new IntegrationIncidentsCliResult { ExitCode = (int)ExitCode.Success, Message = $"Export written to {destination}", ResolvedOptions = resolved };

                default:
                    throw new IntegrationIncidentsCliValidationException("Unsupported integration incidents command.");
            }
        }
        catch (IntegrationIncidentsCliValidationException ex)
        {
            // Covers both option problems and the unsupported-command branch of the switch.
            return new IntegrationIncidentsCliResult { ExitCode = (int)ExitCode.ValidationError, ErrorMessage = ex.Message };
        }
        catch (IntegrationIncidentsCliRequestException ex)
        {
            // ErrorDetail keeps the raw response body even when ErrorMessage is the built status
            // text.
            return new IntegrationIncidentsCliResult { ExitCode = (int)ExitCode.RequestFailed, ErrorMessage = ex.Message, ErrorDetail = ex.Detail };
        }
        catch (IOException ex)
        {
            // IOException includes missing-directory and sharing errors.
            // UnauthorizedAccessException does not derive from it and falls through to the general
            // handler.
            _logger.LogError(ex, "Failed to write integration incidents export to disk.");
            return new IntegrationIncidentsCliResult { ExitCode = (int)ExitCode.FileWriteError, ErrorMessage = $"Unable to write export file: {ex.Message}" };
        }
        catch (OperationCanceledException)
        {
            // HttpClient timeouts surface as TaskCanceledException, which derives from
            // OperationCanceledException, so they are reported as cancelled too.
            return new IntegrationIncidentsCliResult { ExitCode = (int)ExitCode.UnexpectedError, ErrorMessage = "Integration incidents command cancelled." };
        }
        catch (Exception ex)
        {
            // Also reached by a null options argument, whose ArgumentNullException is thrown
            // inside the try block.
            _logger.LogError(ex, "Unexpected error executing integration incidents command.");
            return new IntegrationIncidentsCliResult { ExitCode = (int)ExitCode.UnexpectedError, ErrorMessage = $"Unexpected error: {ex.Message}" };
        }
    }

    private ResolvedIntegrationIncidentsOptions ResolveOptions(IntegrationIncidentsCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var command = options.Command;
        // The workspace ID is resolved before the token because the token provider takes it as
        // input.
        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);
        string accessToken;
        try
        {
            accessToken = _tokenProvider.ResolveAccessToken(options.AccessToken, workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            // Rewrapping keeps token configuration problems on the ValidationError exit code. Only
            // the message carries over.
            throw new IntegrationIncidentsCliValidationException(ex.Message);
        }
        var provider = ResolveProvider(options);
        var projectKey = ResolveProjectKey(options);
        var hours = ResolveHours(options);
        var outputFormat = ResolveOutputFormat(options);
        var filePath = ResolveFilePath(options);

        return new ResolvedIntegrationIncidentsOptions
        {
            Command = command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            Provider = provider,
            ProjectKey = projectKey,
            Hours = hours,
            OutputFormat = outputFormat,
            FilePath = filePath
        };
    }

    private Guid ResolveWorkspaceId(IntegrationIncidentsCliOptions options)
    {
        if (options.WorkspaceId is { } fromArgument)
        {
            return fromArgument;
        }

        // The config key has no prefix while the message names WELSATO__WORKSPACE__ID, so the
        // configuration source is expected to strip that prefix. An unparsable value counts as
        // absent.
        var fromConfig = _configuration["WORKSPACE__ID"];
        if (Guid.TryParse(fromConfig, out var parsed))
        {
            return parsed;
        }

        throw new IntegrationIncidentsCliValidationException("WorkspaceId is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }
    private Uri ResolveApiBaseUri(IntegrationIncidentsCliOptions options)
    {
        // A malformed argument URL is a validation error; without one, configuration and then the
        // localhost default are used.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl) &&
            Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var argumentUri))
        {
            return argumentUri;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new IntegrationIncidentsCliValidationException("--api-base-url must be an absolute URI.");
        }

        // Unlike the argument, a malformed configured URL raises no error. It is skipped and the
        // default applies.
        var configured = _configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) &&
            Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configUri))
        {
            return configUri;
        }

        return new Uri("https://localhost:5001");
    }

    private static int ResolveHours(IntegrationIncidentsCliOptions options)
    {
        // Zero or negative argument values count as absent. For example, --hours 0 with the
        // environment variable set to 48 resolves to 48, and an unset or unparsable variable gives
        // 168.
        if (options.Hours is { } hours && hours > 0)
        {
            return hours;
        }

        var raw = Environment.GetEnvironmentVariable("WELSATO__INTEGRATION_INCIDENTS__HOURS");
        if (int.TryParse(raw, out var fromEnv) && fromEnv > 0)
        {
            return fromEnv;
        }

        return 168;
    }

    private static ProjectSystemType? ResolveProvider(IntegrationIncidentsCliOptions options)
    {
        if (options.Provider.HasValue)
        {
            return options.Provider;
        }

        var raw = Environment.GetEnvironmentVariable("WELSATO__INTEGRATION_INCIDENTS__PROVIDER");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Parsing ignores case. An unrecognized value yields null, which leaves the provider
        // filter off instead of failing. Enum.TryParse also accepts numeric text, so a digit
        // string parses even when no member has that value.
        return Enum.TryParse<ProjectSystemType>(raw, true, out var parsed) ? parsed : null;
    }

    private static string? ResolveProjectKey(IntegrationIncidentsCliOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.ProjectKey))
        {
            return options.ProjectKey.Trim();
        }

        var raw = Environment.GetEnvironmentVariable("WELSATO__INTEGRATION_INCIDENTS__PROJECT__KEY");
        // Whitespace-only values count as absent, so no project filter is sent.
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    private static IntegrationIncidentsOutputFormat ResolveOutputFormat(IntegrationIncidentsCliOptions options)
    {
        // Matching ignores case but not padding: TABLE gives Table, while json with a leading
        // space is rejected. An absent option defaults to Json.
        return options.OutputFormat?.ToLowerInvariant() switch
        {
            null or "json" => IntegrationIncidentsOutputFormat.Json,
            "table" => IntegrationIncidentsOutputFormat.Table,
            _ => throw new IntegrationIncidentsCliValidationException("--output must be json or table.")
        };
    }

    private static string? ResolveFilePath(IntegrationIncidentsCliOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.FilePath))
        {
            return options.FilePath.Trim();
        }

        var raw = Environment.GetEnvironmentVariable("WELSATO__INTEGRATION_INCIDENTS__EXPORT__PATH");
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    private static string ResolveExportPath(string apiFileName, string? overridePath)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            // An explicit path from the argument or environment is used as given, directories
            // included, and wins over any name from the server.
            return overridePath;
        }

        if (!string.IsNullOrWhiteSpace(apiFileName))
        {
            // Backslashes become slashes so Path.GetFileName strips directory parts on every
            // platform. A header name of ..\reports\x.csv becomes x.csv, and names that reduce to
            // . or .. are dropped.
            var fileName = Path.GetFileName(apiFileName.Replace('\\', '/'));
            if (!string.IsNullOrWhiteSpace(fileName) && fileName != "." && fileName != "..")
            {
                return fileName;
            }
        }

        // The fallback uses the current UTC time to the second, so two exports in the same second
        // get the same name.
        return $"integration-incidents-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}.csv";
    }

    private static async Task WriteFileAsync(string path, string content, CancellationToken ct)
    {
        // A bare file name has an empty directory part, so nothing is created and the file lands
        // in the current working directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Overwrites any existing file. Encoding.UTF8 writes a byte-order mark before the CSV
        // text.
        await File.WriteAllTextAsync(path, content, Encoding.UTF8, ct).ConfigureAwait(false);
    }
}
