/*
 * Generates AsyncAPI specification text from command options and reports the outcome as an exit
 * code. ResolveOptions fills blank text options with fixed defaults, trims the rest and makes the
 * output path absolute. CreateDocumentOptions maps the result onto the builder's options, and the
 * builder and formatter then produce the text in the requested format. Work runs synchronously and
 * the result is wrapped in a completed task. The resolved options, including the output path, are
 * returned with the content; no file is written here.
 */
using System.Globalization;

using WelsaTo.Cli.Models;
using WelsaTo.Core.Streaming;

using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Thrown when AsyncAPI command options fail post-parse domain validation.
/// </summary>
#pragma warning disable CA1032 // Exception instances require standard constructor forms for this domain validation failure.
public sealed class StreamingAsyncApiCliValidationException : Exception
#pragma warning restore CA1032
{
  /// <summary>
  /// Initializes a new instance of the <see cref="StreamingAsyncApiCliValidationException"/> class.
  /// </summary>
  /// <param name="message">Validation message.</param>
  public StreamingAsyncApiCliValidationException(string message)
      : base(message)
  {
  }
}

/// <summary>
/// Handles execution of the <c>streaming asyncapi</c> command.
/// </summary>
public sealed class StreamingAsyncApiCommandHandler
{
  /// <summary>
  /// Defines deterministic process exit codes for streaming AsyncAPI command outcomes.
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
    /// Unexpected generation failure.
    /// </summary>
    UnexpectedError = 2,

    /// <summary>
    /// Output file write failed.
    /// </summary>
    FileWriteError = 3
  }

  private readonly StreamingAsyncApiDocumentBuilder documentBuilder;
  private readonly StreamingAsyncApiFormatter formatter;
  private readonly ILogger<StreamingAsyncApiCommandHandler> logger;

  /// <summary>
  /// Initializes a new instance of the <see cref="StreamingAsyncApiCommandHandler"/> class.
  /// </summary>
  /// <param name="documentBuilder">AsyncAPI document builder.</param>
  /// <param name="formatter">AsyncAPI formatter.</param>
  /// <param name="logger">Command logger.</param>
  public StreamingAsyncApiCommandHandler(
      StreamingAsyncApiDocumentBuilder documentBuilder,
      StreamingAsyncApiFormatter formatter,
      ILogger<StreamingAsyncApiCommandHandler> logger
  )
  {
    this.documentBuilder = documentBuilder;
    this.formatter = formatter;
    this.logger = logger;
  }

  /// <summary>
  /// Executes the AsyncAPI generation command.
  /// </summary>
  /// <param name="options">Command options.</param>
  /// <param name="ct">Cancellation token.</param>
  /// <returns>Command execution result.</returns>
  public Task<StreamingAsyncApiCliResult> ExecuteAsync(StreamingAsyncApiCliOptions options, CancellationToken ct)
  {
    // Checked before the try block, so a null options argument throws to the caller instead of
    // becoming an error result.
    ArgumentNullException.ThrowIfNull(options);

    try
    {
      // A bad output path surfaces here as a validation exception and maps to exit code 1. Errors
      // from the builder or formatter fall to the general handler, are logged and map to exit code
      // 2.
      var resolved = ResolveOptions(options);
      var documentOptions = CreateDocumentOptions(resolved);
      var document = documentBuilder.Build(documentOptions);
      var specContent = formatter.Format(document, resolved.Format);

      return Task.FromResult(new StreamingAsyncApiCliResult
      {
        ExitCode = (int)ExitCode.Success,
        SpecContent = specContent,
        ResolvedOptions = resolved
      });
    }
    catch (StreamingAsyncApiCliValidationException ex)
    {
      return Task.FromResult(new StreamingAsyncApiCliResult
      {
        ExitCode = (int)ExitCode.ValidationError,
        ErrorMessage = ex.Message
      });
    }
    catch (OperationCanceledException)
    {
      // Cancellation shares exit code 2 with unexpected failures here but is not logged.
      return Task.FromResult(new StreamingAsyncApiCliResult
      {
        ExitCode = (int)ExitCode.UnexpectedError,
        ErrorMessage = "AsyncAPI document generation cancelled."
      });
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Unexpected error generating streaming AsyncAPI document.");
      return Task.FromResult(new StreamingAsyncApiCliResult
      {
        ExitCode = (int)ExitCode.UnexpectedError,
        ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Unexpected error: {0}", ex.Message)
      });
    }
  }

  /// <summary>
  /// A contact is created when any one of name, email or URL is present, with the absent parts
  /// passed as null. A license needs a name, so a license URL given alone is dropped.
  /// </summary>
  private static StreamingAsyncApiDocumentOptions CreateDocumentOptions(ResolvedStreamingAsyncApiOptions resolved)
  {
    AsyncApiContact? contact = null;
    if (!string.IsNullOrWhiteSpace(resolved.ContactName)
        || !string.IsNullOrWhiteSpace(resolved.ContactEmail)
        || !string.IsNullOrWhiteSpace(resolved.ContactUrl))
    {
      contact = new AsyncApiContact(resolved.ContactName, resolved.ContactEmail, resolved.ContactUrl);
    }

    AsyncApiLicense? license = null;
    if (!string.IsNullOrWhiteSpace(resolved.LicenseName))
    {
      license = new AsyncApiLicense(resolved.LicenseName, resolved.LicenseUrl);
    }

    return new StreamingAsyncApiDocumentOptions
    {
      AsyncApiVersion = resolved.AsyncApiVersion,
      Title = resolved.InfoTitle,
      Version = resolved.InfoVersion,
      Description = resolved.InfoDescription,
      ServerUrl = resolved.ServerUrl,
      ServerProtocol = resolved.ServerProtocol,
      ServerDescription = resolved.ServerDescription,
      TermsOfService = resolved.TermsOfService,
      Contact = contact,
      License = license,
      IncludeSamples = resolved.IncludeSamples
    };
  }

  /// <summary>
  /// Text fields that have a default are never null, while the optional metadata fields become null
  /// when blank. IncludeSamples is true when the option is not set.
  /// </summary>
  private static ResolvedStreamingAsyncApiOptions ResolveOptions(StreamingAsyncApiCliOptions options)
  {
    var resolved = new ResolvedStreamingAsyncApiOptions
    {
      Format = options.Format,
      AsyncApiVersion = NormalizeOrDefault(options.AsyncApiVersion, "2.6.0"),
      InfoTitle = NormalizeOrDefault(options.InfoTitle, "WelsaTo Streaming Events"),
      InfoVersion = NormalizeOrDefault(options.InfoVersion, "1.0.0"),
      InfoDescription = NormalizeOrDefault(options.InfoDescription, "AsyncAPI contract describing WelsaTo real-time streaming events."),
      ServerUrl = NormalizeOrDefault(options.ServerUrl, "sb://{workspaceNamespace}.servicebus.windows.net/welsato-events"),
      ServerProtocol = NormalizeOrDefault(options.ServerProtocol, "amqp"),
      ServerDescription = NormalizeOrDefault(options.ServerDescription, "WelsaTo-managed Service Bus namespace streaming workspace events."),
      TermsOfService = Normalize(options.TermsOfService),
      ContactName = Normalize(options.ContactName),
      ContactEmail = Normalize(options.ContactEmail),
      ContactUrl = Normalize(options.ContactUrl),
      LicenseName = Normalize(options.LicenseName),
      LicenseUrl = Normalize(options.LicenseUrl),
      IncludeSamples = options.IncludeSamples ?? true
    };

    // OutputPath stays unset when no path is given.
    if (!string.IsNullOrWhiteSpace(options.OutputPath))
    {
      resolved.OutputPath = NormalizePath(options.OutputPath);
    }

    return resolved;
  }

  private static string NormalizeOrDefault(string? value, string defaultValue)
  {
    return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
  }

  private static string? Normalize(string? value)
  {
    return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
  }

  /// <summary>
  /// Relative paths resolve against the process's current directory, so 'out/spec.yaml' becomes an
  /// absolute path under it. Only the listed path-format exceptions become validation errors; any
  /// other exception propagates.
  /// </summary>
  private static string NormalizePath(string path)
  {
    try
    {
      return Path.GetFullPath(path.Trim());
    }
    catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
    {
      throw new StreamingAsyncApiCliValidationException(
          string.Format(CultureInfo.InvariantCulture, "Output path is invalid: {0}", ex.Message));
    }
  }
}
