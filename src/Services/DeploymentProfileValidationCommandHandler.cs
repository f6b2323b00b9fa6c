/*
 * Validates a deployment profile file and reports the outcome as a result object with a numeric
 * exit code, a message and any schema errors. ExecuteAsync checks that a path was given,
 * normalizes it and confirms the file exists. It then reads the file, parses it as JSON, loads the
 * schema through DeploymentProfileSchemaProvider and validates the text against it. Malformed JSON
 * and schema violations map to ValidationError. Other exceptions inside the try block are logged
 * and map to UnexpectedError.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Logging;
using NJsonSchema;
using NJsonSchema.Validation;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Handles deployment profile validation commands by reading the profile and validating it against the deployment profile schema.
/// </summary>
public sealed class DeploymentProfileValidationCommandHandler
{
    private readonly ILogger<DeploymentProfileValidationCommandHandler> _logger;

    /// <summary>
    /// Values are cast to int in each result, so their numbers are the process-facing contract, and
    /// a missing file is kept apart from an invalid one.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        FileNotFound = 2,
        UnexpectedError = 3
    }

    public DeploymentProfileValidationCommandHandler(ILogger<DeploymentProfileValidationCommandHandler> logger)
    {
        _logger = logger;
    }

    public async Task<DeploymentProfileValidationCliResult> ExecuteAsync(DeploymentProfileValidationCliOptions options, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A blank or whitespace path is reported as a validation error, not as FileNotFound.
        if (string.IsNullOrWhiteSpace(options.ProfilePath))
        {
            return new DeploymentProfileValidationCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = "Profile path is required."
            };
        }

        // The InvalidOperationException that NormalizePath can throw is raised outside the try
        // block, so it reaches the caller instead of becoming a result.
        var profilePath = NormalizePath(options.ProfilePath);
        if (!File.Exists(profilePath))
        {
            return new DeploymentProfileValidationCliResult
            {
                ExitCode = (int)ExitCode.FileNotFound,
                ErrorMessage = $"Profile file not found at {profilePath}."
            };
        }

        try
        {
            var profileJson = await File.ReadAllTextAsync(profilePath, ct).ConfigureAwait(false);
            // Parsing first means malformed JSON raises JsonException and is reported with the
            // parser's message before the schema is ever loaded.
            using var document = JsonDocument.Parse(profileJson);
            _ = document.RootElement;

            // Validate JSON against the deployment profile schema
            var schema = await DeploymentProfileSchemaProvider.LoadSchemaAsync(ct).ConfigureAwait(false);
            // If no schema file can be found, the preceding load throws and the general catch
            // reports UnexpectedError; otherwise each error found here becomes one line through
            // FormatError.
            var validationErrors = schema.Validate(profileJson);
            if (validationErrors.Count > 0)
            {
                return new DeploymentProfileValidationCliResult
                {
                    ExitCode = (int)ExitCode.ValidationError,
                    ErrorMessage = "Deployment profile failed schema validation.",
                    Errors = [.. validationErrors.Select(FormatError)]
                };
            }

            return new DeploymentProfileValidationCliResult
            {
                ExitCode = (int)ExitCode.Success
            };
        }
        catch (JsonException jsonException)
        {
            return new DeploymentProfileValidationCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Deployment profile is not valid JSON: {0}", jsonException.Message)
            };
        }
        catch (Exception ex)
        {
            // This also catches cancellation, since OperationCanceledException is not handled
            // separately; the full exception is logged, but the result carries only its message.
            _logger.LogError(ex, "Unexpected error validating deployment profile.");
            return new DeploymentProfileValidationCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Unexpected error: {0}", ex.Message)
            };
        }
    }

    private static string NormalizePath(string path)
    {
        try
        {
            // Trims first and then resolves relative paths against the current working directory.
            return Path.GetFullPath(path.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
        {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Profile path is invalid: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Produces "&lt;path&gt;: &lt;kind&gt;", or only the kind when the error has no path, such as
    /// one reported at the document root.
    /// </summary>
    private static string FormatError(ValidationError error)
    {
        if (string.IsNullOrWhiteSpace(error.Path))
        {
            return error.Kind.ToString();
        }

        return string.Format(CultureInfo.InvariantCulture, "{0}: {1}", error.Path, error.Kind);
    }
}
