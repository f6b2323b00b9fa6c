/*
 * Sends authenticated GET requests to a workspace's agent performance analytics endpoints, either
 * reading the JSON snapshot list or downloading the CSV export as text. Both methods take the same
 * steps. BuildUri makes the workspace path with optional agent and task type filters, and
 * ApplyHeaders sets the user agent, accept type and bearer token. EnsureSuccessAsync then turns
 * any non-success status into an AgentPerformanceCliRequestException carrying the response body.
 * The two exception types declared here let the command handler tell server failures apart from
 * bad input.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

using WelsaTo.Cli.Models;

using Microsoft.AspNetCore.WebUtilities;

namespace WelsaTo.Cli.Services;

/// <summary>
/// HTTP client wrapper for the WelsaTo agent performance analytics endpoints.
/// </summary>
public sealed class AgentPerformanceApiClient : IAgentPerformanceApiClient
{
    /// <summary>
    /// One static header value reused on every request.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");
    /// <summary>
    /// Supplied by the caller and used for all requests; the class never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentPerformanceApiClient"/> class.
    /// </summary>
    public AgentPerformanceApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AgentPerformanceSnapshotCliDto>> GetSnapshotsAsync(AgentPerformanceApiContext context, string? agent, string? taskType, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var requestUri = BuildUri(context, string.Empty, agent, taskType);

        using var message = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(message, context.AccessToken, accept: "application/json");

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "agent performance analytics request").ConfigureAwait(false);

        var payload = await response.Content.ReadFromJsonAsync<AgentPerformanceSnapshotCliDto[]>(ct).ConfigureAwait(false);
        // A body of JSON null deserializes to null, which is returned as an empty list.
        return payload ?? Array.Empty<AgentPerformanceSnapshotCliDto>();
    }

    /// <inheritdoc />
    public async Task<AgentPerformanceExportResult> DownloadExportAsync(AgentPerformanceApiContext context, string? agent, string? taskType, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var requestUri = BuildUri(context, "/export", agent, taskType);

        using var message = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(message, context.AccessToken, accept: "text/csv");

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "agent performance analytics export").ConfigureAwait(false);

        // The whole CSV is read into memory as one string.
        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // Prefers the filename* parameter, then the plain filename, then a name built from the
        // workspace id. Surrounding quotes are trimmed because the header value may keep them.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar;
        fileName ??= response.Content.Headers.ContentDisposition?.FileName;
        fileName ??= $"agent-performance-{context.WorkspaceId:D}.csv";

        return new AgentPerformanceExportResult(fileName.Trim('"'), content);
    }

    private static Uri BuildUri(AgentPerformanceApiContext context, string suffix, string? agent, string? taskType)
    {
        var path = $"api/workspaces/{context.WorkspaceId:D}/analytics/agent-performance{suffix}";
        var query = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // Blank filters are left out of the query entirely rather than sent as empty parameters.
        if (!string.IsNullOrWhiteSpace(agent))
        {
            query["agent"] = agent;
        }

        if (!string.IsNullOrWhiteSpace(taskType))
        {
            query["taskType"] = taskType;
        }

        // AddQueryString URL-encodes the values, so agent "code bot" becomes ?agent=code%20bot.
        var pathWithQuery = query.Count > 0
            ? QueryHelpers.AddQueryString(path, query)
            : path;

        return new Uri(context.ApiBaseUri, pathWithQuery);
    }

    private static void ApplyHeaders(HttpRequestMessage message, string accessToken, string accept)
    {
        // Clearing first leaves each message with exactly one User-Agent and one Accept value.
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);

        message.Headers.Accept.Clear();
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));

        // Without a token the request is sent with no Authorization header.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string description)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The error body is read without the cancellation token.
        var detail = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A non-empty body becomes both the message and Detail. Otherwise the message is built
        // from the status, e.g. "The agent performance analytics request failed with 404
        // NotFound.", and Detail keeps the blank body.
        throw new AgentPerformanceCliRequestException(string.IsNullOrWhiteSpace(detail)
            ? $"The {description} failed with {(int)response.StatusCode} {response.StatusCode}."
            : detail, detail, response.StatusCode);
    }
}

/// <summary>
/// Exception thrown when the performance API responds with a non-success status code.
/// </summary>
public sealed class AgentPerformanceCliRequestException : Exception
{
    /// <summary>
    /// Detail holds the raw response body, which may be empty, and StatusCode keeps the HTTP status
    /// for callers.
    /// </summary>
    public AgentPerformanceCliRequestException(string message, string detail, HttpStatusCode statusCode)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string Detail { get; }

    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Exception thrown when CLI validation of performance analytics options fails.
/// </summary>
public sealed class AgentPerformanceCliValidationException : Exception
{
    /// <summary>
    /// Carries only a message; the command handler maps it to the validation exit code.
    /// </summary>
    public AgentPerformanceCliValidationException(string message)
        : base(message)
    {
    }
}
