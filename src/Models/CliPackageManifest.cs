/*
 * Describes a signed CLI package manifest: the release fields plus a list of CliPackageArtifact
 * entries and the signature that covers the manifest. Each property has both System.Text.Json and
 * Newtonsoft names, so both serializers agree on the JSON shape.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelsaTo.Cli.Models;

public sealed record CliPackageManifest
{
    [JsonPropertyName("schemaVersion")]
    [Newtonsoft.Json.JsonProperty("schemaVersion")]
    public string SchemaVersion { get; init; } = "1.0";

    [JsonPropertyName("version")]
    [Newtonsoft.Json.JsonProperty("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("minSupportedVersion")]
    [Newtonsoft.Json.JsonProperty("minSupportedVersion")]
    public string MinSupportedVersion { get; init; } = string.Empty;

    [JsonPropertyName("channel")]
    [Newtonsoft.Json.JsonProperty("channel")]
    public string Channel { get; init; } = string.Empty;

    [JsonPropertyName("generatedAt")]
    [Newtonsoft.Json.JsonProperty("generatedAt")]
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("artifacts")]
    [Newtonsoft.Json.JsonProperty("artifacts")]
    public List<CliPackageArtifact> Artifacts { get; init; } = [];

    /// <summary>
    /// Starts as an empty signature rather than null, so callers can read its fields on a freshly
    /// built manifest.
    /// </summary>
    [JsonPropertyName("manifestSignature")]
    [Newtonsoft.Json.JsonProperty("manifestSignature")]
    public CliPackageSignature ManifestSignature { get; init; } = new();
}
