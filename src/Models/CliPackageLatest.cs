/*
 * Describes the latest-release record of a CLI package: its version, minimum supported version,
 * channel, generation time and one entry per artifact. The outer record carries both
 * System.Text.Json and Newtonsoft attributes, so either serializer uses the same camelCase names.
 * The artifact record is named for System.Text.Json only.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelsaTo.Cli.Models;

public sealed record CliPackageLatest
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

    /// <summary>
    /// The initializer runs when the record is constructed, so a document read without generatedAt
    /// holds the time it was read, not a stored time.
    /// </summary>
    [JsonPropertyName("generatedAt")]
    [Newtonsoft.Json.JsonProperty("generatedAt")]
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("artifacts")]
    [Newtonsoft.Json.JsonProperty("artifacts")]
    public List<CliPackageLatestArtifact> Artifacts { get; init; } = [];
}

public sealed record CliPackageLatestArtifact
{
    [JsonPropertyName("runtime")]
    public string Runtime { get; init; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = string.Empty;

    [JsonPropertyName("fileName")]
    public string FileName { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to 0 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }
}
