/*
 * Holds a manifest signature's metadata: the algorithm, the signature file name, the signing time,
 * and the signing certificate as subject, thumbprint, SHA-256 digest and PEM text. Both attribute
 * sets keep the JSON names identical across serializers.
 */
using System;
using System.Text.Json.Serialization;

namespace WelsaTo.Cli.Models;

public sealed record CliPackageSignature
{
    [JsonPropertyName("algorithm")]
    [Newtonsoft.Json.JsonProperty("algorithm")]
    public string Algorithm { get; init; } = string.Empty;

    [JsonPropertyName("fileName")]
    [Newtonsoft.Json.JsonProperty("fileName")]
    public string FileName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to construction time, so a record built or read without signedAt holds the moment
    /// it was created.
    /// </summary>
    [JsonPropertyName("signedAt")]
    [Newtonsoft.Json.JsonProperty("signedAt")]
    public DateTimeOffset SignedAt { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("certificateSubject")]
    [Newtonsoft.Json.JsonProperty("certificateSubject")]
    public string CertificateSubject { get; init; } = string.Empty;

    [JsonPropertyName("certificateThumbprint")]
    [Newtonsoft.Json.JsonProperty("certificateThumbprint")]
    public string CertificateThumbprint { get; init; } = string.Empty;

    [JsonPropertyName("certificateSha256")]
    [Newtonsoft.Json.JsonProperty("certificateSha256")]
    public string CertificateSha256 { get; init; } = string.Empty;

    [JsonPropertyName("certificatePem")]
    [Newtonsoft.Json.JsonProperty("certificatePem")]
    public string CertificatePem { get; init; } = string.Empty;
}
