using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents command execution results for doctor execution.
/// </summary>
public sealed record DoctorCliResult
{
    /// <summary>
    /// Gets process exit code.
    /// </summary>
    [JsonPropertyName("exitCode")]
    [JsonProperty("exitCode")]
    public int ExitCode { get; init; }

    /// <summary>
    /// Gets the resolved doctor options.
    /// </summary>
    [JsonPropertyName("resolvedOptions")]
    [JsonProperty("resolvedOptions")]
    public ResolvedDoctorOptions? ResolvedOptions { get; init; }

    /// <summary>
    /// Gets the report returned by doctor API.
    /// </summary>
    [JsonPropertyName("report")]
    [JsonProperty("report")]
    public WorkspaceDoctorResultCliDto? Report { get; init; }

    /// <summary>
    /// Gets the command error summary when execution fails.
    /// </summary>
    [JsonPropertyName("errorMessage")]
    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets the command error detail when execution fails.
    /// </summary>
    [JsonPropertyName("errorDetail")]
    [JsonProperty("errorDetail")]
    public string? ErrorDetail { get; init; }
}
