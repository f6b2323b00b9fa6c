/*
 * Settings for building a package manifest: Version and MinSupportedVersion are fixed at
 * initialization, while channel, output paths, artifacts, format and signing stay settable.
 */
namespace WelsaTo.Cli.Models;

public class ResolvedPackageManifestOptions
{
    public string Version { get; init; } = string.Empty;
    public string MinSupportedVersion { get; init; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public string OutputFile { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array, so it can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<PackageManifestArtifactOption> Artifacts { get; set; } = Array.Empty<PackageManifestArtifactOption>();
    public PackageManifestOutputFormat OutputFormat { get; set; }
    /// <summary>
    /// This output path and the checksums path are optional and stay null unless set.
    /// </summary>
    public string? LatestOutputFile { get; set; }
    public string? ChecksumsOutputFile { get; set; }
    /// <summary>
    /// Null when no signing options are given.
    /// </summary>
    public PackageManifestSigningOptions? Signing { get; set; }
}
