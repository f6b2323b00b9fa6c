/*
 * Holds the outcome of a package-manifest CLI run and the settings for signing a manifest. The
 * result record carries attributes for both System.Text.Json and Newtonsoft.Json, so either
 * serializer reads and writes the same camelCase keys.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record PackageManifestCliResult
{
    /// <summary>
    /// ExitCode is a required member, so an initializer that leaves it out does not compile, while
    /// every other result property may stay null.
    /// </summary>
    [JsonPropertyName("exitCode")]
    [JsonProperty("exitCode")]
    public required int ExitCode { get; init; }

    [JsonPropertyName("manifest")]
    [JsonProperty("manifest")]
    public CliPackageManifest? Manifest { get; init; }

    [JsonPropertyName("resolvedOptions")]
    [JsonProperty("resolvedOptions")]
    public ResolvedPackageManifestOptions? ResolvedOptions { get; init; }

    [JsonPropertyName("manifestContent")]
    [JsonProperty("manifestContent")]
    public string? ManifestContent { get; init; }

    [JsonPropertyName("errorMessage")]
    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; init; }

    [JsonPropertyName("errorDetail")]
    [JsonProperty("errorDetail")]
    public string? ErrorDetail { get; init; }
}

public class PackageManifestSigningOptions
{
    /// <summary>
    /// Only this path is init-only, so it is fixed once the object exists; an empty string means no
    /// value was given.
    /// </summary>
    public string PrivateKeyPath { get; init; } = string.Empty;

    public string? CertificatePath { get; set; }

    public string SignatureOutputDirectory { get; set; } = string.Empty;
}
