/*
 * Collects package-manifest command settings: the version, minimum supported version and channel,
 * the output paths and format, the artifacts to describe, and optional signing key, certificate
 * and signature output locations.
 */
using WelsaTo.Core;

namespace WelsaTo.Cli.Models;

public class PackageManifestCliOptions
{
    public string? Version { get; set; }
    public string? MinSupportedVersion { get; set; }
    public string? Channel { get; set; }
    public string? OutputFile { get; set; }
    public string? LatestOutputFile { get; set; }
    public string? ChecksumsOutputFile { get; set; }
    public PackageManifestOutputFormat OutputFormat { get; set; }
    /// <summary>
    /// The property is get-only and starts empty, so parsing code adds artifacts to this list and
    /// cannot replace it.
    /// </summary>
    public List<PackageManifestArtifactOption> Artifacts { get; } = [];

    public string? SigningKeyPath { get; set; }
    public string? SigningCertificatePath { get; set; }
    public string? SignatureOutputDirectory { get; set; }
}

public class PackageManifestArtifactOption
{
    /// <summary>
    /// Runtime can be set only when the object is created, while FilePath and Kind can still be
    /// changed afterwards.
    /// </summary>
    public string? Runtime { get; init; }
    public string? FilePath { get; set; }
    public string? Kind { get; set; }
}
