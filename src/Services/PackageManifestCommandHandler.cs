/*
 * Builds a package manifest that records each release artifact's runtime, kind, size and SHA-256
 * hash, and can write a detached signature file for each artifact. ExecuteAsync first calls
 * ResolveOptions, which checks every input, applies configuration fallbacks, makes paths absolute
 * and creates output directories. BuildManifestAsync then reads each artifact twice: once to hash
 * it and once to sign it. Failures travel as PackageCliValidationException or
 * PackageCliFileException, and only ExecuteAsync turns them into exit codes. The manifest is
 * returned in the result; this class does not write it to disk.
 */
namespace WelsaTo.Cli.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Executes package manifest generation commands.
/// </summary>
public class PackageManifestCommandHandler
{
    /// <summary>
    /// Second source for version, minimum supported version, channel and signature directory; it is
    /// read only when the matching command-line value is blank.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Read once per build, so the manifest's GeneratedAt and every SignedAt carry the same
    /// instant; injecting it lets a caller fix that instant.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Used only in the unexpected-error branch of ExecuteAsync; expected failures are returned as
    /// results, not logged.
    /// </summary>
    private readonly ILogger<PackageManifestCommandHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="PackageManifestCommandHandler"/> class.
    /// </summary>
    /// <param name="configuration">Application configuration.</param>
    /// <param name="timeProvider">Time provider used for timestamps.</param>
    /// <param name="logger">Logger instance.</param>
    public PackageManifestCommandHandler(
        IConfiguration configuration,
        TimeProvider timeProvider,
        ILogger<PackageManifestCommandHandler> logger)
    {
        _configuration = configuration;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Executes the package manifest command using the provided options.
    /// </summary>
    /// <param name="options">Command options.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The command outcome.</returns>
    public async Task<PackageManifestCliResult> ExecuteAsync(
        PackageManifestCliOptions options,
        CancellationToken ct)
    {
        // A null options object throws before the try block, so the caller gets an exception
        // instead of a result with an exit code.
        ArgumentNullException.ThrowIfNull(options);

        try
        {
            // Resolution runs synchronously and may already create the output and signature
            // directories, so those stay on disk even when a later step fails.
            var resolvedContext = ResolveOptions(options);
            var manifest = await BuildManifestAsync(resolvedContext, ct).ConfigureAwait(false);

            // ResolvedOptions carries the normalised values (absolute paths, applied fallbacks)
            // alongside the manifest; error results leave both unset.
            return new PackageManifestCliResult
            {
                ExitCode = (int)ExitCode.Success,
                Manifest = manifest,
                ResolvedOptions = resolvedContext.Options,
            };
        }
        catch (PackageCliValidationException exception)
        {
            // Validation problems map to exit code 1, with the exception message as the
            // user-facing error and nothing logged.
            return new PackageManifestCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = exception.Message,
            };
        }
        catch (PackageCliFileException exception)
        {
            // File problems map to exit code 2. These include missing artifacts or keys, failed
            // directory creation and failed signature writes.
            return new PackageManifestCliResult
            {
                ExitCode = (int)ExitCode.FileAccessError,
                ErrorMessage = exception.Message,
            };
        }
        catch (OperationCanceledException)
        {
            // This handler must come before the general Exception handler, which would otherwise
            // log cancellation; it maps to exit code 3 with a fixed message.
            return new PackageManifestCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Package manifest generation cancelled.",
            };
        }
        catch (Exception exception)
        {
            // Anything else is logged with its exception and also exits with 3, so the exit code
            // alone does not tell cancellation from a crash.
            _logger.LogError(exception, "Unexpected error generating package manifest.");
            return new PackageManifestCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Unexpected error: {0}", exception.Message),
            };
        }
    }

    /// <summary>
    /// Hashes and optionally signs each resolved artifact in input order, then assembles the
    /// manifest, so manifest entries keep the order the artifacts were given in.
    /// </summary>
    private async Task<CliPackageManifest> BuildManifestAsync(
        ResolvedPackageManifestContext context,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Declared outside the try block so the finally block can dispose it whether setup,
        // hashing or a signature write fails.
        PackageSigningMaterial? signingMaterial = null;

        try
        {
            if (context.Options.Signing is not null)
            {
                // Loaded once from the key and certificate paths, then reused for every artifact
                // and for the manifest signature entry.
                signingMaterial = PackageSigningMaterial.FromOptions(context.Options.Signing);
            }

            // Captured once: GeneratedAt and every SignedAt share this instant even when hashing
            // many files takes a while.
            var generatedAt = _timeProvider.GetUtcNow();
            var artifacts = new List<CliPackageArtifact>();

            foreach (var artifact in context.Artifacts)
            {
                ct.ThrowIfCancellationRequested();

                // Read sharing lets other readers open the artifact meanwhile but blocks writers,
                // so the bytes hashed and the bytes signed are the same.
                await using var stream = new FileStream(
                    artifact.FilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                // A new hasher is created per artifact and disposed at the end of each iteration,
                // together with the stream.
                using var sha256 = SHA256.Create();
                var hashBytes = await sha256.ComputeHashAsync(stream, ct);
                // The 32 hash bytes become 64 lowercase hex characters.
                var hashHex = Convert.ToHexString(hashBytes).ToLowerInvariant();

                // ComputeHashAsync leaves the stream at its end; without rewinding, the signer
                // would start reading at the end of the file.
                stream.Position = 0;

                CliPackageSignature? signature = null;

                if (signingMaterial is not null)
                {
                    // Signs from the rewound stream, so the signature covers the same bytes that
                    // were hashed.
                    var signatureBase64 = signingMaterial.CreateSignatureBase64(stream);
                    // Named after the artifact's bare file name; for example, 'app.tar.gz' gives
                    // 'app.tar.gz.sig'.
                    var signatureFileName = artifact.FileName + ".sig";
                    // Artifacts that share a file name (per-runtime folders) get the runtime in
                    // front, so one signature file does not overwrite another.
                    if (artifacts.Any(a => string.Equals(a.Signature?.FileName, signatureFileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Example: linux-x64/app.zip then win-x64/app.zip. The second finds
                        // 'app.zip.sig' already taken and becomes 'win-x64-app.zip.sig'. Only
                        // earlier entries from this run are checked, and the match ignores case.
                        signatureFileName = artifact.Runtime + "-" + signatureFileName;
                    }
                    // Signing is non-null here because signingMaterial is created only when
                    // signing options exist.
                    var signaturePath = Path.Combine(context.Options.Signing!.SignatureOutputDirectory, signatureFileName);

                    try
                    {
                        // Writes Base64 text plus a trailing newline as UTF-8 without a byte-order
                        // mark; an existing file at this path is replaced.
                        await File.WriteAllTextAsync(signaturePath, signatureBase64 + Environment.NewLine, new UTF8Encoding(false), ct)
                            .ConfigureAwait(false);
                    }
                    catch (IOException exception)
                    {
                        // IO failures become file errors, so ExecuteAsync reports exit code 2 with
                        // the target path.
                        throw new PackageCliFileException(
                            string.Format(CultureInfo.InvariantCulture, "Failed to write signature to '{0}'.", signaturePath),
                            exception);
                    }
                    catch (UnauthorizedAccessException exception)
                    {
                        // Permission failures add the inner exception message to the path in the
                        // reported error.
                        throw new PackageCliFileException(
                            string.Format(CultureInfo.InvariantCulture, "Failed to write signature to '{0}': {1}", signaturePath, exception.Message),
                            exception);
                    }

                    // Every artifact entry copies the certificate details from the one shared
                    // signing material, so all entries carry identical certificate data.
                    signature = new CliPackageSignature
                    {
                        Algorithm = PackageSigningMaterial.Algorithm,
                        FileName = signatureFileName,
                        SignedAt = generatedAt,
                        CertificateSubject = signingMaterial.CertificateSubject,
                        CertificateThumbprint = signingMaterial.CertificateThumbprint,
                        CertificateSha256 = signingMaterial.CertificateSha256,
                        CertificatePem = signingMaterial.CertificatePem,
                    };
                }

                // Size comes from a separate file-system lookup after reading, not from the bytes
                // the hasher consumed.
                var fileInfo = new FileInfo(artifact.FilePath);

                // Only the bare file name goes into the entry; the absolute path stays out of the
                // manifest.
                artifacts.Add(new CliPackageArtifact
                {
                    Runtime = artifact.Runtime,
                    Kind = artifact.Kind,
                    FileName = artifact.FileName,
                    SizeBytes = fileInfo.Length,
                    Sha256 = hashHex,
                    Signature = signature,
                });
            }

            // Assembled only after every artifact succeeded, so any exception above leaves no
            // partial manifest. MinSupportedVersion falls back to Version when null, although
            // ResolveOptions already fills it.
            var manifest = new CliPackageManifest
            {
                Version = context.Options.Version,
                MinSupportedVersion = context.Options.MinSupportedVersion ?? context.Options.Version,
                Channel = context.Options.Channel,
                GeneratedAt = generatedAt,
                Artifacts = artifacts,
            };

            if (signingMaterial is not null)
            {
                // Example: an output file '/out/manifest.json' gives the entry name
                // 'manifest.json.sig'. This method only records the entry and writes no file for
                // the manifest signature.
                var manifestFileName = Path.GetFileName(context.Options.OutputFile);
                // The with-expression copies the record with only ManifestSignature changed; all
                // other properties keep their values.
                manifest = manifest with
                {
                    ManifestSignature = new CliPackageSignature
                    {
                        Algorithm = PackageSigningMaterial.Algorithm,
                        FileName = manifestFileName + ".sig",
                        SignedAt = generatedAt,
                        CertificateSubject = signingMaterial.CertificateSubject,
                        CertificateThumbprint = signingMaterial.CertificateThumbprint,
                        CertificateSha256 = signingMaterial.CertificateSha256,
                        CertificatePem = signingMaterial.CertificatePem,
                    },
                };
            }

            return manifest;
        }
        finally
        {
            // Disposes the signing material on success, failure and cancellation alike.
            signingMaterial?.Dispose();
        }
    }

    /// <summary>
    /// Checks inputs in a fixed order and stops at the first problem, so one run reports one error.
    /// The order is version, channel, artifact count, output file, optional outputs, each artifact,
    /// then signing.
    /// </summary>
    private ResolvedPackageManifestContext ResolveOptions(PackageManifestCliOptions options)
    {
        // The command-line value wins; otherwise the configuration key is used. Example: a blank
        // --version with PACKAGE__VERSION set to ' 2.1.0 ' resolves to '2.1.0'.
        var resolvedVersion = !string.IsNullOrWhiteSpace(options.Version)
            ? options.Version.Trim()
            : _configuration["PACKAGE__VERSION"]?.Trim();

        if (string.IsNullOrWhiteSpace(resolvedVersion))
        {
            throw new PackageCliValidationException("Version is required. Supply --version or WELSATO__PACKAGE__VERSION.");
        }

        var resolvedMinSupported = !string.IsNullOrWhiteSpace(options.MinSupportedVersion)
            ? options.MinSupportedVersion.Trim()
            : _configuration["PACKAGE__MIN_SUPPORTED_VERSION"]?.Trim();

        if (string.IsNullOrWhiteSpace(resolvedMinSupported))
        {
            // An empty minimum from either source means the manifest's own version.
            resolvedMinSupported = resolvedVersion;
        }

        var resolvedChannel = !string.IsNullOrWhiteSpace(options.Channel)
            ? options.Channel.Trim()
            : _configuration["PACKAGE__CHANNEL"]?.Trim();

        if (string.IsNullOrWhiteSpace(resolvedChannel))
        {
            throw new PackageCliValidationException("Channel is required. Supply --channel or WELSATO__PACKAGE__CHANNEL.");
        }

        var artifactsInput = options.Artifacts;
        if (artifactsInput is null || artifactsInput.Count == 0)
        {
            throw new PackageCliValidationException("At least one artifact must be provided.");
        }

        var resolvedOutputFile = options.OutputFile;
        if (string.IsNullOrWhiteSpace(resolvedOutputFile))
        {
            throw new PackageCliValidationException("Output file is required. Supply --output-file.");
        }

        // Relative paths resolve against the current directory; for example, 'out/manifest.json'
        // run from /work becomes /work/out/manifest.json.
        var resolvedOutputPath = Path.GetFullPath(resolvedOutputFile);
        var outputDirectory = Path.GetDirectoryName(resolvedOutputPath);

        // GetDirectoryName returns null for a root path, and then no directory is created.
        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            try
            {
                // Creating a directory that already exists does nothing, so repeated runs succeed.
                Directory.CreateDirectory(outputDirectory);
            }
            catch (IOException exception)
            {
                throw new PackageCliFileException(
                    string.Format(CultureInfo.InvariantCulture, "Failed to create output directory '{0}'.", outputDirectory),
                    exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PackageCliFileException(
                    string.Format(CultureInfo.InvariantCulture, "Failed to access output directory '{0}': {1}", outputDirectory, exception.Message),
                    exception);
            }
        }

        // Each optional file gets its own directory created, and the option name labels any error
        // message.
        var resolvedLatestOutputFile = ResolveOptionalOutputFile(options.LatestOutputFile, "--latest-file");
        var resolvedChecksumsOutputFile = ResolveOptionalOutputFile(options.ChecksumsOutputFile, "--checksums-file");

        var resolvedArtifactOptions = new List<PackageManifestArtifactOption>();
        var resolvedArtifacts = new List<ResolvedArtifact>();
        // Keyed by absolute path and compared case-insensitively, so './app.zip' and 'APP.ZIP' in
        // the same folder count as one file.
        var uniqueFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var artifactOption in options.Artifacts)
        {
            var runtime = artifactOption.Runtime?.Trim();
            if (string.IsNullOrWhiteSpace(runtime))
            {
                throw new PackageCliValidationException("Each artifact must include a runtime identifier.");
            }

            var kind = artifactOption.Kind?.Trim();
            if (string.IsNullOrWhiteSpace(kind))
            {
                throw new PackageCliValidationException("Each artifact must include a kind.");
            }

            var artifactPath = artifactOption.FilePath?.Trim();
            if (string.IsNullOrWhiteSpace(artifactPath))
            {
                throw new PackageCliValidationException("Each artifact must include a file path.");
            }

            // Existence is checked before duplication, so a repeated missing file reports exit
            // code 2 rather than a duplicate error.
            artifactPath = Path.GetFullPath(artifactPath);
            if (!File.Exists(artifactPath))
            {
                throw new PackageCliFileException(
                    string.Format(CultureInfo.InvariantCulture, "Artifact '{0}' does not exist.", artifactPath));
            }

            if (!uniqueFiles.Add(artifactPath))
            {
                throw new PackageCliValidationException(
                    string.Format(CultureInfo.InvariantCulture, "Artifact '{0}' was specified multiple times.", artifactPath));
            }

            // Two lists are filled in step. The option records go back to the caller in
            // ResolvedOptions, while each ResolvedArtifact adds the bare file name that
            // BuildManifestAsync uses for entries and signature names.
            resolvedArtifactOptions.Add(new PackageManifestArtifactOption
            {
                Runtime = runtime,
                Kind = kind,
                FilePath = artifactPath,
            });

            resolvedArtifacts.Add(new ResolvedArtifact(runtime, kind, artifactPath, Path.GetFileName(artifactPath)));
        }

        PackageManifestSigningOptions? signingOptions = null;

        // A key path turns signing on; the certificate and signature directory are optional
        // extras.
        if (!string.IsNullOrWhiteSpace(options.SigningKeyPath))
        {
            var resolvedKeyPath = Path.GetFullPath(options.SigningKeyPath!);
            if (!File.Exists(resolvedKeyPath))
            {
                throw new PackageCliFileException(
                    string.Format(CultureInfo.InvariantCulture, "Signing key '{0}' does not exist.", resolvedKeyPath));
            }

            string? resolvedCertificatePath = null;
            if (!string.IsNullOrWhiteSpace(options.SigningCertificatePath))
            {
                resolvedCertificatePath = Path.GetFullPath(options.SigningCertificatePath!);
                if (!File.Exists(resolvedCertificatePath))
                {
                    throw new PackageCliFileException(
                        string.Format(CultureInfo.InvariantCulture, "Signing certificate '{0}' does not exist.", resolvedCertificatePath));
                }
            }

            // Signature directory precedence: command line, then the configuration key, then the
            // manifest's output directory, then the current directory.
            var signatureDirectory = options.SignatureOutputDirectory;
            if (string.IsNullOrWhiteSpace(signatureDirectory))
            {
                signatureDirectory = _configuration["PACKAGE__SIGNATURE__DIRECTORY"];
            }

            if (string.IsNullOrWhiteSpace(signatureDirectory))
            {
                signatureDirectory = string.IsNullOrWhiteSpace(outputDirectory)
                    ? Directory.GetCurrentDirectory()
                    : outputDirectory;
            }

            // Made absolute and created now, so BuildManifestAsync can write signatures straight
            // into it.
            signatureDirectory = Path.GetFullPath(signatureDirectory);
            try
            {
                Directory.CreateDirectory(signatureDirectory);
            }
            catch (IOException exception)
            {
                throw new PackageCliFileException(
                    string.Format(CultureInfo.InvariantCulture, "Failed to create signature directory '{0}'.", signatureDirectory),
                    exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PackageCliFileException(
                    string.Format(CultureInfo.InvariantCulture, "Failed to access signature directory '{0}': {1}", signatureDirectory, exception.Message),
                    exception);
            }

            signingOptions = new PackageManifestSigningOptions
            {
                PrivateKeyPath = resolvedKeyPath,
                CertificatePath = resolvedCertificatePath,
                SignatureOutputDirectory = signatureDirectory,
            };
        }
        else if (!string.IsNullOrWhiteSpace(options.SigningCertificatePath) || !string.IsNullOrWhiteSpace(options.SignatureOutputDirectory))
        {
            // Only command-line values raise this error; a configured signature directory without
            // a key is simply ignored.
            throw new PackageCliValidationException("Signing configuration requires a private key path to be specified.");
        }

        // Holds the normalised values: trimmed strings, absolute paths, and signing options only
        // when a key was given.
        var resolvedOptions = new ResolvedPackageManifestOptions
        {
            Version = resolvedVersion,
            MinSupportedVersion = resolvedMinSupported,
            Channel = resolvedChannel,
            OutputFormat = options.OutputFormat,
            OutputFile = resolvedOutputPath,
            LatestOutputFile = resolvedLatestOutputFile,
            ChecksumsOutputFile = resolvedChecksumsOutputFile,
            Artifacts = resolvedArtifactOptions,
            Signing = signingOptions,
        };

        return new ResolvedPackageManifestContext(resolvedOptions, resolvedArtifacts);
    }

    /// <summary>
    /// Returns null for a blank path; otherwise returns the absolute path after creating its
    /// directory. optionName only labels error messages.
    /// </summary>
    private static string? ResolveOptionalOutputFile(string? outputFile, string optionName)
    {
        if (string.IsNullOrWhiteSpace(outputFile))
        {
            return null;
        }

        var resolvedOutputPath = Path.GetFullPath(outputFile);
        var outputDirectory = Path.GetDirectoryName(resolvedOutputPath);

        // A root-level path has no directory part, so there is nothing to create.
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            return resolvedOutputPath;
        }

        try
        {
            Directory.CreateDirectory(outputDirectory);
        }
        catch (IOException exception)
        {
            throw new PackageCliFileException(
                string.Format(CultureInfo.InvariantCulture, "Failed to create output directory for {0} '{1}'.", optionName, outputDirectory),
                exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new PackageCliFileException(
                string.Format(CultureInfo.InvariantCulture, "Failed to access output directory for {0} '{1}': {2}", optionName, outputDirectory, exception.Message),
                exception);
        }

        return resolvedOutputPath;
    }

    /// <summary>
    /// Exit codes returned by CLI commands.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>
        /// Command completed successfully.
        /// </summary>
        Success = 0,

        /// <summary>
        /// Command failed due to invalid inputs.
        /// </summary>
        ValidationError = 1,

        /// <summary>
        /// Command failed due to file or IO problems.
        /// </summary>
        FileAccessError = 2,

        /// <summary>
        /// Command failed due to an unexpected error.
        /// </summary>
        UnexpectedError = 3,
    }

    /// <summary>
    /// Per-artifact input for BuildManifestAsync: FilePath is absolute and has already been checked
    /// to exist, and FileName is its last path segment.
    /// </summary>
    private sealed record ResolvedArtifact(
        string Runtime,
        string Kind,
        string FilePath,
        string FileName);

    /// <summary>
    /// Result of ResolveOptions: Options is echoed in the command result, and Artifacts drives
    /// hashing and signing in the same order.
    /// </summary>
    private sealed record ResolvedPackageManifestContext(
        ResolvedPackageManifestOptions Options,
        List<ResolvedArtifact> Artifacts);
}
