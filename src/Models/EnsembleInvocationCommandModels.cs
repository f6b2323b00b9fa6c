/*
 * Holds the ensemble invocation command's data. The parser fills EnsembleInvocationCliOptions and
 * wraps it in EnsembleInvocationCommandParseResult, which carries either the options or an error
 * with a usage flag. EnsembleInvocationCliResult is the serializable outcome of a run: an exit
 * code, the invocation result and resolved options, or error text.
 */
using System.Text.Json.Serialization;
using WelsaTo.Core.Ensembles;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed class EnsembleInvocationCliOptions
{
    /// <summary>
    /// WorkspaceId is init-only, so it is fixed once the object is built, while the other options
    /// use plain setters and can still be changed afterwards.
    /// </summary>
    public Guid? WorkspaceId { get; init; }

    public string? ApiBaseUrl { get; set; }

    public string? AccessToken { get; set; }

    public string? RequestFile { get; set; }

    public string? OutputFormat { get; set; }
}

public sealed record EnsembleInvocationCommandParseResult(
    bool IsSuccess,
    EnsembleInvocationCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// Options is not checked for null here, so a null argument gives a result with IsSuccess true
    /// but no options.
    /// </summary>
    public static EnsembleInvocationCommandParseResult Success(EnsembleInvocationCliOptions options)
    {
        return new EnsembleInvocationCommandParseResult(
            IsSuccess: true,
            Options: options,
            ErrorMessage: null,
            ShowUsage: false);
    }

    public static EnsembleInvocationCommandParseResult Failure(string errorMessage, bool showUsage)
    {
        return new EnsembleInvocationCommandParseResult(
            IsSuccess: false,
            Options: null,
            ErrorMessage: errorMessage,
            ShowUsage: showUsage);
    }
}

/// <summary>
/// Each property has matching System.Text.Json and Newtonsoft.Json attributes with the same
/// camelCase name, so either serializer writes the same JSON keys.
/// </summary>
public sealed record EnsembleInvocationCliResult
{
    [JsonPropertyName("exitCode")]
    [JsonProperty("exitCode")]
    public int ExitCode { get; init; }

    [JsonPropertyName("invocation")]
    [JsonProperty("invocation")]
    public AgentEnsembleInvocationResult? Invocation { get; init; }

    [JsonPropertyName("resolvedOptions")]
    [JsonProperty("resolvedOptions")]
    public ResolvedEnsembleInvocationOptions? ResolvedOptions { get; init; }

    [JsonPropertyName("errorMessage")]
    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; init; }

    [JsonPropertyName("errorDetail")]
    [JsonProperty("errorDetail")]
    public string? ErrorDetail { get; init; }
}
