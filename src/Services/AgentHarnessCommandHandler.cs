/*
 * Runs the harness generation command. It turns raw CLI options into full paths and a scenario
 * record, prepares the output directory, then writes the scenario's five core JSON files and any
 * extra files. When a manifest path is given, it also copies that manifest into the output.
 * ExecuteAsync is the entry point: it calls Resolve before GenerateHarnessAsync, because
 * generation relies on the full paths and on the scenario name Resolve returns. It turns the
 * exceptions those steps throw into exit codes and messages on AgentHarnessCliResult instead of
 * rethrowing them. The logger records only unexpected exceptions.
 */
using System.Diagnostics.CodeAnalysis;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Logging;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Handles execution of the <c>welsato agents harness run</c> command.
/// </summary>
public sealed class AgentHarnessCommandHandler
{
    /// <summary>
    /// Used only in the catch-all branch; validation, file and cancellation failures are returned
    /// without logging.
    /// </summary>
    private readonly ILogger<AgentHarnessCommandHandler> _logger;

    public AgentHarnessCommandHandler(ILogger<AgentHarnessCommandHandler> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Executes the harness generation command using the supplied options.
    /// </summary>
    public async Task<AgentHarnessCliResult> ExecuteAsync(AgentHarnessCliOptions options, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The specific catches come before the general Exception catch, so each known failure
        // keeps its own exit code.
        try
        {
            var resolved = Resolve(options);
            var generatedFiles = await GenerateHarnessAsync(resolved, ct).ConfigureAwait(false);

            // ResolvedOptions and GeneratedFiles are set only on this success path.
            // AgentHarnessFormatter returns an empty string when ResolvedOptions is null.
            return new AgentHarnessCliResult
            {
                ExitCode = (int)ExitCode.Success,
                ResolvedOptions = resolved,
                GeneratedFiles = generatedFiles,
                Message = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Generated agent harness files in '{0}'.",
                    resolved.OutputDirectory)
            };
        }
        catch (AgentCliValidationException ex)
        {
            return new AgentHarnessCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (AgentCliFileException ex)
        {
            // ErrorDetail carries the underlying I/O or access message, while ErrorMessage names
            // the path that failed.
            return new AgentHarnessCliResult
            {
                ExitCode = (int)ExitCode.FileSystemError,
                ErrorMessage = ex.Message,
                ErrorDetail = ex.InnerException?.Message
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation has no code of its own: it returns UnexpectedError (3) with a fixed
            // message and is not logged.
            return new AgentHarnessCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Agent harness generation cancelled."
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error generating agent harness files.");
            return new AgentHarnessCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Unexpected error: {0}",
                    ex.Message)
            };
        }
    }

    private static ResolvedAgentHarnessOptions Resolve(AgentHarnessCliOptions options)
    {
        // A blank --scenario falls back to "quickstart". The name kept in the result is
        // scenario.Name from the loader, not the trimmed user text.
        var scenario = AgentHarnessScenarioLoader.LoadScenario(
            string.IsNullOrWhiteSpace(options.Scenario) ? "quickstart" : options.Scenario.Trim());

        string outputDirectory;
        try
        {
            // Relative paths resolve against the current working directory. Run from /home/u,
            // "out" becomes "/home/u/out", and no value becomes "/home/u/agent-harness".
            outputDirectory = string.IsNullOrWhiteSpace(options.OutputDirectory)
                ? Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "agent-harness"))
                : Path.GetFullPath(options.OutputDirectory);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed paths are reported as validation errors (exit code 1) rather than
            // unexpected errors.
            throw new AgentCliValidationException(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Invalid output directory: {0}",
                ex.Message));
        }

        string? manifestPath = null;
        if (!string.IsNullOrWhiteSpace(options.ManifestPath))
        {
            try
            {
                manifestPath = Path.GetFullPath(options.ManifestPath);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                throw new AgentCliValidationException(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Invalid manifest path: {0}",
                    ex.Message));
            }

            // The manifest's existence is checked here, before any directory or file is created,
            // so a missing manifest leaves the disk untouched.
            if (!File.Exists(manifestPath))
            {
                throw new AgentCliValidationException(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Manifest file not found at '{0}'.",
                    manifestPath));
            }
        }

        return new ResolvedAgentHarnessOptions
        {
            Scenario = scenario.Name,
            OutputDirectory = outputDirectory,
            ManifestPath = manifestPath,
            Force = options.Force
        };
    }

    private static async Task<IReadOnlyList<string>> GenerateHarnessAsync(
        ResolvedAgentHarnessOptions options,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The scenario is looked up again by the name Resolve stored.
        var scenario = AgentHarnessScenarioLoader.GetScenario(options.Scenario);

        // Must run before any write: it may refuse a non-empty directory, and it creates the
        // directory when missing.
        EnsureOutputDirectory(options);

        // Room for the five core files; extra scenario files and the copied manifest grow the list
        // past that.
        var writtenFiles = new List<string>(capacity: 5);

        writtenFiles.Add(await WriteAsync(options.OutputDirectory, "task-payload.json", scenario.TaskPayload, ct).ConfigureAwait(false));
        writtenFiles.Add(await WriteAsync(options.OutputDirectory, "shared-context.json", scenario.SharedContext, ct).ConfigureAwait(false));
        writtenFiles.Add(await WriteAsync(options.OutputDirectory, "scoring-metadata.json", scenario.ScoringMetadata, ct).ConfigureAwait(false));
        writtenFiles.Add(await WriteAsync(options.OutputDirectory, "response-template.json", scenario.ResponseTemplate, ct).ConfigureAwait(false));
        writtenFiles.Add(await WriteAsync(options.OutputDirectory, "manifest.sample.json", scenario.ManifestTemplate, ct).ConfigureAwait(false));

        // Keys are paths relative to the output directory. WriteAsync creates any subfolders they
        // name.
        foreach (var entry in scenario.AdditionalFiles)
        {
            writtenFiles.Add(await WriteAsync(options.OutputDirectory, entry.Key, entry.Value, ct).ConfigureAwait(false));
        }

        if (!string.IsNullOrWhiteSpace(options.ManifestPath))
        {
            // The manifest is always saved under the fixed name welsato-agent.json and overwrites
            // an existing copy whether or not --force was given.
            var manifestTarget = Path.Combine(options.OutputDirectory, "welsato-agent.json");
            try
            {
                File.Copy(options.ManifestPath, manifestTarget, overwrite: true);
                writtenFiles.Add(manifestTarget);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new AgentCliFileException(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Failed to copy manifest to '{0}'.",
                    manifestTarget), ex);
            }
        }

        // Full paths in the order they were written: the core files first, then the extras, then
        // the manifest.
        return writtenFiles;
    }

    /// <summary>
    /// With an existing directory, --force accepts it as is, and an empty one is accepted too; a
    /// non-empty one without --force is a validation error. A missing directory is created, and I/O
    /// or access failures become AgentCliFileException.
    /// </summary>
    private static void EnsureOutputDirectory(ResolvedAgentHarnessOptions options)
    {
        if (Directory.Exists(options.OutputDirectory))
        {
            if (options.Force)
            {
                return;
            }

            if (Directory.EnumerateFileSystemEntries(options.OutputDirectory).Any())
            {
                throw new AgentCliValidationException(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "Directory '{0}' already contains files. Use --force to overwrite.",
                    options.OutputDirectory));
            }

            return;
        }

        try
        {
            Directory.CreateDirectory(options.OutputDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AgentCliFileException(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Failed to create '{0}'.",
                options.OutputDirectory), ex);
        }
    }

    /// <summary>
    /// Joins the relative path onto the directory and creates its parent folders, so
    /// "prompts/a.txt" gets a "prompts" subfolder. It writes UTF-8 without a byte order mark,
    /// overwriting any existing file, and returns the full path. Errors from CreateDirectory are
    /// outside the try and reach ExecuteAsync's general catch as UnexpectedError.
    /// </summary>
    private static async Task<string> WriteAsync(string directory, string relativePath, string content, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var fullPath = Path.Combine(directory, relativePath);
        var parent = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        try
        {
            await File.WriteAllTextAsync(fullPath, content, new System.Text.UTF8Encoding(false), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AgentCliFileException(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "Failed to write '{0}'.",
                fullPath), ex);
        }

        return fullPath;
    }

    /// <summary>
    /// The numeric values are the exit codes returned in AgentHarnessCliResult.ExitCode.
    /// </summary>
    [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Enumeration defines the semantic name of the exit codes.")]
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        FileSystemError = 2,
        UnexpectedError = 3
    }
}
