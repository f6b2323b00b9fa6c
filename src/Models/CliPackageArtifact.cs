/*
 * Describes one packaged CLI file by runtime, kind, name, byte size, Sha256 string and signature,
 * under matching Newtonsoft.Json and System.Text.Json names; its strings default to empty when the
 * JSON omits them.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record CliPackageArtifact
{
    [JsonProperty("runtime")]
    [JsonPropertyName("runtime")]
    public string Runtime { get; init; } = string.Empty;

    [JsonProperty("kind")]
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = string.Empty;

    [JsonProperty("fileName")]
    [JsonPropertyName("fileName")]
    public string FileName { get; init; } = string.Empty;

    [JsonProperty("sizeBytes")]
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }

    [JsonProperty("sha256")]
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonProperty("signature")]
    [JsonPropertyName("signature")]
    public CliPackageSignature Signature { get; init; } = null!;
}
