/*
 * Immutable record of doctor settings whose properties carry matching names for both
 * System.Text.Json and Newtonsoft.Json, so either serializer uses the same camelCase keys.
 */
using System.Text.Json.Serialization;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Fully-resolved set of options for a <c>doctor</c> invocation.
/// </summary>
public sealed record ResolvedDoctorOptions
{
    [JsonPropertyName("workspaceId")]
    [Newtonsoft.Json.JsonProperty("workspaceId")]
    public Guid WorkspaceId { get; init; } = Guid.Empty;

    /// <summary>
    /// Falls back to a local HTTPS address when no endpoint is supplied.
    /// </summary>
    [JsonPropertyName("apiBaseUri")]
    [Newtonsoft.Json.JsonProperty("apiBaseUri")]
    public Uri ApiBaseUri { get; init; } = new Uri("https://localhost:5001");

    [JsonPropertyName("accessToken")]
    [Newtonsoft.Json.JsonProperty("accessToken")]
    public string AccessToken { get; init; } = string.Empty;

    /// <summary>
    /// With no initializer, this holds the enum's zero value unless set.
    /// </summary>
    [JsonPropertyName("outputFormat")]
    [Newtonsoft.Json.JsonProperty("outputFormat")]
    public DoctorOutputFormat OutputFormat { get; init; }
}
