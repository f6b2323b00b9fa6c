/*
 * Records carry a status query through the CLI: options keyed by the query text, the request sent
 * to the status API (base URI, workspace, optional token, payload DTO), and the result with exit
 * code, response and error text.
 */
using System.Text.Json.Serialization;
using WelsaTo.Core.StatusQueries;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed record StatusQueryCliOptions(
    string QueryText)
{
    public Guid? WorkspaceId { get; init; }

    public string? ActorId { get; init; }

    public IReadOnlyList<string>? ActorRoles { get; init; }

    public string? Surface { get; init; }

    public string? ExplicitIntentId { get; init; }

    public IReadOnlyList<string>? Parameters { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    public string? OutputFormat { get; init; }
}

public sealed record StatusQueryApiRequest
{
    /// <summary>
    /// Each property has both System.Text.Json and Newtonsoft.Json name attributes, so either
    /// serializer uses the same camelCase names.
    /// </summary>
    [JsonPropertyName("apiBaseUri")]
    [JsonProperty("apiBaseUri")]
    public required Uri ApiBaseUri { get; init; }

    [JsonPropertyName("workspaceId")]
    [JsonProperty("workspaceId")]
    public required Guid WorkspaceId { get; init; }

    [JsonPropertyName("accessToken")]
    [JsonProperty("accessToken")]
    public string? AccessToken { get; init; }

    [JsonPropertyName("payload")]
    [JsonProperty("payload")]
    public required StatusQueryRequestDto Payload { get; init; }
}

public sealed record StatusQueryCliResult
{
    /// <summary>
    /// Required, so every result must state an exit code even when Response is null.
    /// </summary>
    public required int ExitCode { get; init; }
    public StatusQueryResponseDto? Response { get; init; }
    public ResolvedStatusQueryOptions? ResolvedOptions { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorDetail { get; init; }
}
