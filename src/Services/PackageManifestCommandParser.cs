/*
 * Turns the raw argument array for 'package manifest' into PackageManifestCliOptions, or into a
 * failure carrying a message and a request to show usage. Parse checks that arguments exist, then
 * looks for a --help flag anywhere, then checks the two command words. It walks the remaining
 * tokens as options, in either '--name value' or '--name=value' form. Each option's value is
 * checked as it is read, and --artifact values are split by ParseArtifactDescriptor. Only presence
 * and shape are checked here; the handler later resolves paths, files and configuration fallbacks.
 */
namespace WelsaTo.Cli.Services;

using System;
using WelsaTo.Cli.Models;

/// <summary>
/// Parses command-line arguments for package manifest operations.
/// </summary>
public static class PackageManifestCommandParser
{
    /// <summary>
    /// GetUsage returns this text unchanged; its line breaks are literal '\n' characters, not the
    /// platform newline.
    /// </summary>
    private const string UsageText = "Usage:\n" +
                                     "  welsato package manifest --version <version> --channel <channel> --output-file <path> --artifact runtime=<rid>;file=<path>;kind=<kind> [options]\n" +
                                     "\n" +
                                     "Options:\n" +
                                     "  --version <value>              CLI version string.\n" +
                                     "  --channel <value>              Release channel (for example, stable or beta).\n" +
                                     "  --output-file <path>           Path to the manifest that will be written.\n" +
                                     "  --latest-file <path>           Optional path to write the latest metadata JSON.\n" +
                                     "  --checksums-file <path>        Optional path to write the checksums file.\n" +
                                     "  --output <json|yaml>           Output format for the manifest payload.\n" +
                                     "  --artifact <descriptor>        Artifact descriptor: runtime=<rid>;file=<path>;kind=<kind>. Repeatable.\n" +
                                     "  --signing-key <path>           PEM-encoded private key used to sign artifacts.\n" +
                                     "  --signing-certificate <path>   PEM-encoded certificate paired with the signing key.\n" +
                                     "  --signature-directory <path>   Directory where detached signatures should be written.\n" +
                                     "  --help                         Display this message.";

    /// <summary>
    /// Parses command-line arguments into a manifest options record.
    /// </summary>
    /// <param name="args">Command-line arguments.</param>
    /// <returns>Parsed options or an error.</returns>
    public static PackageManifestCommandParseResult Parse(string[] args)
    {
        // A null or empty array fails with a message. Help also fails, but with a null message,
        // which is how callers can tell it apart.
        if (args is null || args.Length == 0)
        {
            return PackageManifestCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // Checked before the command words, so '--help' in any position, even before 'package',
        // shows usage with no error message.
        if (ContainsHelpFlag(args))
        {
            return PackageManifestCommandParseResult.Failure(null, showUsage: true);
        }

        // Command words match case-insensitively, so 'Package Manifest' is accepted.
        if (!IsPackageManifestCommand(args))
        {
            return PackageManifestCommandParseResult.Failure("Unsupported command. Use 'welsato package manifest'.", showUsage: true);
        }

        var options = new PackageManifestCliOptions();
        // Records whether --min-supported-version appeared at all, which decides the fallback
        // after the loop.
        var minSupportedProvided = false;

        // Starts after the two command words at positions 0 and 1.
        for (var index = 2; index < args.Length; index++)
        {
            var current = args[index];

            // Every remaining token must be an option; a bare value is valid only as the token
            // consumed by the option before it.
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                return PackageManifestCommandParseResult.Failure($"Unexpected argument '{current}'.", showUsage: true);
            }

            string optionName;
            string? optionValue = null;

            // Splits at the first '='. For example, '--artifact=runtime=x;file=a.zip;kind=zip'
            // gives the name '--artifact' and the value 'runtime=x;file=a.zip;kind=zip'.
            var equalsIndex = current.IndexOf('=');
            if (equalsIndex > 1)
            {
                optionName = current[..equalsIndex];
                optionValue = current[(equalsIndex + 1)..];
            }
            else
            {
                optionName = current;

                // The next token is taken as the value unless it starts with '--', so a value
                // beginning with '--' needs the '=' form. Without a value, optionValue stays null
                // and the option's case decides what happens.
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    optionValue = args[++index];
                }
            }

            // Names compare ordinally and case-sensitively, so '--Version' is an unknown option. A
            // repeated option overwrites its earlier value, except --artifact, which accumulates.
            switch (optionName)
            {
                case "--version":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--version requires a value.", showUsage: true);
                    }

                    options.Version = optionValue.Trim();
                    break;

                case "--min-supported-version":
                    minSupportedProvided = true;
                    // With no value, the minimum copies the version parsed so far, which is null
                    // if --version comes later. Example: '--min-supported-version --version 1.0'
                    // leaves it null, and the handler then takes it from configuration or the
                    // version.
                    options.MinSupportedVersion = optionValue?.Trim() ?? options.Version;
                    break;

                case "--channel":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--channel requires a value.", showUsage: true);
                    }

                    options.Channel = optionValue.Trim();
                    break;

                case "--output-file":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--output-file requires a value.", showUsage: true);
                    }

                    options.OutputFile = optionValue.Trim();
                    break;

                case "--latest-file":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--latest-file requires a value.", showUsage: true);
                    }

                    options.LatestOutputFile = optionValue.Trim();
                    break;

                case "--checksums-file":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--checksums-file requires a value.", showUsage: true);
                    }

                    options.ChecksumsOutputFile = optionValue.Trim();
                    break;

                case "--output":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--output requires a value.", showUsage: true);
                    }

                    // TryParse also accepts numeric strings such as '7', so IsDefined rejects
                    // numbers that name no member; matching ignores case, so 'JSON' works.
                    if (!Enum.TryParse<PackageManifestOutputFormat>(optionValue, ignoreCase: true, out var outputFormat) || !Enum.IsDefined(outputFormat))
                    {
                        return PackageManifestCommandParseResult.Failure("--output must be one of: json, yaml.", showUsage: true);
                    }

                    options.OutputFormat = outputFormat;
                    break;

                case "--artifact":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--artifact requires a value.", showUsage: true);
                    }

                    var artifact = ParseArtifactDescriptor(optionValue);
                    if (artifact is null)
                    {
                        return PackageManifestCommandParseResult.Failure(
                            "--artifact must be formatted as runtime=<rid>;file=<path>;kind=<kind>.",
                            showUsage: true);
                    }

                    // Descriptors accumulate in command-line order, which becomes the order of the
                    // manifest entries.
                    options.Artifacts.Add(artifact);
                    break;

                case "--signing-key":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--signing-key requires a value.", showUsage: true);
                    }

                    options.SigningKeyPath = optionValue.Trim();
                    break;

                case "--signing-certificate":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--signing-certificate requires a value.", showUsage: true);
                    }

                    options.SigningCertificatePath = optionValue.Trim();
                    break;

                case "--signature-directory":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return PackageManifestCommandParseResult.Failure("--signature-directory requires a value.", showUsage: true);
                    }

                    options.SignatureOutputDirectory = optionValue.Trim();
                    break;

                default:
                    return PackageManifestCommandParseResult.Failure($"Unknown option '{optionName}'.", showUsage: true);
            }
        }

        // The minimum defaults to the version only when the option never appeared. An explicit but
        // empty minimum keeps whatever the --min-supported-version case set.
        if (!minSupportedProvided)
        {
            // Example: '--version 1.4.0' alone sets the minimum to '1.4.0'.
            options.MinSupportedVersion = options.Version;
        }

        // Parsing succeeds without --version, --channel or --output-file, because the handler
        // fills or rejects those later. Artifacts, however, must come from the command line.
        if (options.Artifacts.Count == 0)
        {
            return PackageManifestCommandParseResult.Failure("At least one --artifact is required.", showUsage: true);
        }

        return PackageManifestCommandParseResult.Success(options);
    }

    /// <summary>
    /// Gets the CLI usage text.
    /// </summary>
    /// <returns>Formatted usage text.</returns>
    public static string GetUsage()
    {
        return UsageText;
    }

    /// <summary>
    /// Both words must sit at the start; any extra words after them fail later as unexpected
    /// arguments.
    /// </summary>
    private static bool IsPackageManifestCommand(string[] args)
    {
        return args.Length >= 2 &&
               "package".Equals(args[0], StringComparison.OrdinalIgnoreCase) &&
               "manifest".Equals(args[1], StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        // Matches whole tokens ignoring case: '--HELP' counts, while '--help=x' does not.
        return Array.Exists(args, arg => "--help".Equals(arg, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null for any malformed descriptor, which Parse reports as a single generic format
    /// error.
    /// </summary>
    private static PackageManifestArtifactOption? ParseArtifactDescriptor(string descriptor)
    {
        // Empty segments are dropped, so a trailing ';' or ';;' is tolerated; a ';' inside a path
        // cannot be expressed.
        var segments = descriptor.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return null;
        }

        string? runtime = null;
        string? file = null;
        string? kind = null;

        foreach (var segment in segments)
        {
            // Splits at the first '=' only, so 'file=a=b.zip' keeps 'a=b.zip' as the path.
            var parts = segment.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2)
            {
                return null;
            }

            // Keys ignore case. A repeated key keeps its last value, and an unknown key rejects
            // the whole descriptor.
            var key = parts[0].ToLowerInvariant();
            switch (key)
            {
                case "runtime":
                    runtime = parts[1];
                    break;
                case "file":
                    file = parts[1];
                    break;
                case "kind":
                    kind = parts[1];
                    break;
                default:
                    return null;
            }
        }

        // All three keys must be present and non-blank, in any order. Example:
        // 'kind=zip;runtime=osx-arm64;file=dist/app.zip' is valid, while dropping kind returns
        // null.
        if (string.IsNullOrWhiteSpace(runtime) || string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(kind))
        {
            return null;
        }

        return new PackageManifestArtifactOption
        {
            Runtime = runtime,
            FilePath = file,
            Kind = kind,
        };
    }
}
