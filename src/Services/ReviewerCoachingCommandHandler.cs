/*
 * Runs the reviewer-coaching export from parsed command-line options. ExecuteAsync first resolves
 * every setting, taking the option first, then configuration, then a default. It builds an API
 * context from the workspace id, base URI and token, downloads the export through the API client,
 * and can write the content to a file. Every outcome comes back as a ReviewerCoachingCliResult
 * whose integer ExitCode separates validation, request and other failures, so callers do not catch
 * exceptions from this class. All settings are resolved before any request is made, and the
 * workspace id must be known before the token lookup.
 */
namespace WelsaTo.Cli.Services;

using System;
using System.IO;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

public class ReviewerCoachingCommandHandler
{
    /// <summary>
    /// These values are cast to int and stored on the result. 1 comes from option resolution, 2
    /// from the API client's request exception, and 3 from cancellation or any other exception.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        RequestFailed = 2,
        UnexpectedError = 3
    }

    /// <summary>
    /// Each default is used only when neither the option nor a parseable configuration value
    /// exists. Defaults skip ValidateRange, so each must stay inside the bounds passed in
    /// ResolveOptions.
    /// </summary>
    private const int DefaultLookbackDays = 30;
    private const int DefaultMinimumReviews = 1;
    private const int DefaultCommentWordThreshold = 10;
    private const int DefaultResponseTimeThresholdSeconds = 10;

    private readonly IConfiguration configuration;
    private readonly IReviewerCoachingApiClient apiClient;
    private readonly WorkspaceAccessTokenProvider tokenProvider;
    private readonly ILogger<ReviewerCoachingCommandHandler> logger;

    public ReviewerCoachingCommandHandler(
        IConfiguration configuration,
        IReviewerCoachingApiClient apiClient,
        WorkspaceAccessTokenProvider tokenProvider,
        ILogger<ReviewerCoachingCommandHandler> logger)
    {
        this.configuration = configuration;
        this.apiClient = apiClient;
        this.tokenProvider = tokenProvider;
        this.logger = logger;
    }

    public async System.Threading.Tasks.Task<ReviewerCoachingCliResult> ExecuteAsync(ReviewerCoachingCliOptions options, System.Threading.CancellationToken ct)
    {
        try
        {
            ResolvedReviewerCoachingOptions resolved = ResolveOptions(options);
            // The coalesce keeps null out of the context. ResolveAccessToken returns a non-blank
            // option or configured value, or whatever the token provider returns.
            var context = new ReviewerCoachingApiContext(
                resolved.WorkspaceId,
                resolved.ApiBaseUri,
                resolved.AccessToken ?? string.Empty);

            // The client receives the full resolved options as well as the context.
            ReviewerCoachingExportResult export = await apiClient.DownloadExportAsync(context, resolved, ct)
                .ConfigureAwait(false);

            // The file is written only after the download succeeds. A write error falls into the
            // general catch and yields exit code 3 with no written path.
            string? writtenPath = WriteFileIfRequested(export, resolved.OutputFile);

            return new ReviewerCoachingCliResult
            {
                ExitCode = (int)ExitCode.Success,
                Export = export,
                ResolvedOptions = resolved,
                WrittenFilePath = writtenPath
            };
        }
        catch (ReviewerCoachingCliValidationException ex)
        {
            // Validation failures are returned without logging; only the general catch logs.
            return new ReviewerCoachingCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (ReviewerCoachingCliRequestException ex)
        {
            // The request exception's Detail is passed on as ErrorDetail next to the message.
            return new ReviewerCoachingCliResult
            {
                ExitCode = (int)ExitCode.RequestFailed,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.Detail
            };
        }
        catch (OperationCanceledException)
        {
            // This catch must stay above the Exception catch, which would otherwise take
            // cancellation too. Cancellation is reported as exit code 3 and is not logged.
            return new ReviewerCoachingCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Reviewer coaching command cancelled."
            };
        }
        catch (Exception ex)
        {
            // Only unexpected errors are logged with the full exception; the user sees just the
            // prefixed message.
            this.logger.LogError(ex, "Unexpected error running reviewer coaching command.");
            return new ReviewerCoachingCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Unexpected error: " + ex.Message
            };
        }
    }

    /// <summary>
    /// The workspace id is resolved before the token because the token provider needs it. The
    /// numeric settings are checked in order, so the first out-of-range value throws and stops
    /// resolution.
    /// </summary>
    private ResolvedReviewerCoachingOptions ResolveOptions(ReviewerCoachingCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var workspaceId = ResolveWorkspaceId(options);
        var apiBaseUri = ResolveApiBaseUri(options);
        var accessToken = ResolveAccessToken(options, workspaceId);
        // Example: with no --lookback-days and REVIEWER_COACHING__LOOKBACK_DAYS set to "400", the
        // value parses as 400, which is above 365, so this throws "LOOKBACK DAYS must be between 1
        // and 365."
        var lookbackDays = ResolveBounded(options.LookbackDays, "LOOKBACK_DAYS", DefaultLookbackDays, 1, 365);
        var minimumReviews = ResolveBounded(options.MinimumReviews, "MINIMUM_REVIEWS", DefaultMinimumReviews, 1, 1000);
        var commentWordThreshold = ResolveBounded(options.CommentWordThreshold, "COMMENT_WORD_THRESHOLD", DefaultCommentWordThreshold, 1, 2000);
        var responseTimeThresholdSeconds = ResolveBounded(options.ResponseTimeThresholdSeconds, "RESPONSE_TIME_THRESHOLD_SECONDS", DefaultResponseTimeThresholdSeconds, 1, 86400);

        // The path is made absolute against the current directory here, so the written file and
        // the reported path are the same. A blank path means no file is written.
        string? outputFile = null;
        if (!string.IsNullOrWhiteSpace(options.OutputFile))
        {
            outputFile = Path.GetFullPath(options.OutputFile);
        }

        return new ResolvedReviewerCoachingOptions
        {
            Command = options.Command,
            WorkspaceId = workspaceId,
            ApiBaseUri = apiBaseUri,
            AccessToken = accessToken,
            OutputFile = outputFile,
            OutputFormat = options.OutputFormat,
            LookbackDays = lookbackDays,
            MinimumReviews = minimumReviews,
            CommentWordThreshold = commentWordThreshold,
            ResponseTimeThresholdSeconds = responseTimeThresholdSeconds
        };
    }

    private Guid ResolveWorkspaceId(ReviewerCoachingCliOptions options)
    {
        // An explicit option wins. A configured value that is not a GUID is treated as missing and
        // leads to the validation error.
        if (options.WorkspaceId.HasValue)
        {
            return options.WorkspaceId.Value;
        }

        if (Guid.TryParse(configuration["WORKSPACE__ID"], out var workspaceId))
        {
            return workspaceId;
        }

        throw new ReviewerCoachingCliValidationException("A workspace id is required. Supply --workspace-id or WELSATO__WORKSPACE__ID.");
    }

    private Uri ResolveApiBaseUri(ReviewerCoachingCliOptions options)
    {
        // An argument that is not an absolute URI is an error; without one, the configured or
        // fallback URL is used.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl)
            && Uri.TryCreate(options.ApiBaseUrl.Trim(), UriKind.Absolute, out var parsed))
        {
            return parsed;
        }

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            throw new ReviewerCoachingCliValidationException("--api-base-url must be an absolute URI.");
        }

        // Unlike the argument, a configured URL that is blank or not absolute is silently skipped
        // in favour of the built-in fallback.
        var configured = configuration["API__BASE_URL"];
        if (!string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var configuredBaseUri))
        {
            return configuredBaseUri;
        }

        if (!Uri.TryCreate("https://localhost:5001", UriKind.Absolute, out var fallbackBaseUri))
        {
            throw new ReviewerCoachingCliValidationException("Unable to determine a valid API base URL.");
        }

        return fallbackBaseUri;
    }

    private string ResolveAccessToken(ReviewerCoachingCliOptions options, Guid workspaceId)
    {
        // The option value is returned untrimmed. Configuration is consulted only when the option
        // is blank.
        if (!string.IsNullOrWhiteSpace(options.AccessToken))
        {
            return options.AccessToken;
        }

        var configured = configuration["ACCESS__TOKEN"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        // The provider is asked with no explicit token. Its configuration exception becomes a
        // validation error, so it ends as exit code 1 rather than 3.
        try
        {
            return tokenProvider.ResolveAccessToken(accessToken: null, workspaceId: workspaceId);
        }
        catch (WorkspaceAccessTokenConfigurationException ex)
        {
            throw new ReviewerCoachingCliValidationException(ex.Message);
        }
    }

    /// <summary>
    /// An explicit value is range-checked. Otherwise the REVIEWER_COACHING__ key is read first and
    /// COACHING__ second, and the first non-null value wins even if it does not parse. Example:
    /// REVIEWER_COACHING__MINIMUM_REVIEWS="abc" and COACHING__MINIMUM_REVIEWS="5" return the
    /// default 1. Unparseable configuration silently gives the default, while an out-of-range
    /// number throws.
    /// </summary>
    private int ResolveBounded(int? value, string environmentKey, int @default, int min, int max)
    {
        if (value.HasValue)
        {
            return ValidateRange(value.Value, min, max, environmentKey);
        }

        var configuredValue = configuration[$"REVIEWER_COACHING__{environmentKey}"] ?? configuration[$"COACHING__{environmentKey}"];
        if (!int.TryParse(configuredValue, out int configured))
        {
            return @default;
        }

        return ValidateRange(configured, min, max, environmentKey);
    }

    /// <summary>
    /// Both bounds are inclusive. The message reuses the key with underscores turned into spaces,
    /// for example "RESPONSE TIME THRESHOLD SECONDS must be between 1 and 86400."
    /// </summary>
    private static int ValidateRange(int candidate, int min, int max, string name)
    {
        if (candidate < min || candidate > max)
        {
            throw new ReviewerCoachingCliValidationException($"{name.Replace('_', ' ')} must be between {min} and {max}.");
        }

        return candidate;
    }

    /// <summary>
    /// Returns null when no file is requested; otherwise it returns the path written so the result
    /// can report it. Missing parent directories are created first, and File.WriteAllText replaces
    /// any existing file.
    /// </summary>
    private static string? WriteFileIfRequested(ReviewerCoachingExportResult export, string? outputFile)
    {
        if (string.IsNullOrWhiteSpace(outputFile))
        {
            return null;
        }

        var fullPath = outputFile;
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(fullPath, export.Content);
        return fullPath;
    }
}
