/*
 * Sends authenticated GET requests to the WelsaTo API for workspace agent-memory telemetry and for
 * filtered memory records, then deserializes the JSON replies. Both public methods build a request
 * message with the same User-Agent, Accept and optional Bearer headers, send it through the
 * injected HttpClient, and turn a non-success status or a null payload into
 * AgentMemoryTelemetryCliRequestException. That exception keeps the response body and the status
 * code for the command handler. GetAsync and BuildListEndpoint build their paths relative to the
 * request's base URI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class AgentMemoryTelemetryApiClient : IAgentMemoryTelemetryApiClient
{
    /// <summary>
    /// One shared header value is added to each request message.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");
    private readonly HttpClient httpClient;

    public AgentMemoryTelemetryApiClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<AgentMemoryTelemetryResponseDto> GetAsync(
        AgentMemoryTelemetryApiRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The path has no leading slash, so it resolves relative to the base URI; the "D" format
        // writes the workspace id in the hyphenated 8-4-4-4-12 form.
        var endpoint = new Uri(
            request.ApiBaseUri,
            $"api/agent-memory/telemetry?workspaceId={request.WorkspaceId:D}");

        using var message = new HttpRequestMessage(HttpMethod.Get, endpoint);
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // A null or whitespace token sends the request without an Authorization header.
        if (!string.IsNullOrWhiteSpace(request.AccessToken))
        {
            message.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", request.AccessToken);
        }

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        // The body is read before throwing so the caller can show the server's explanation. The
        // message carries both forms of the status, for example "Telemetry request failed with 404
        // NotFound.", and a blank body becomes a null detail.
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new AgentMemoryTelemetryCliRequestException(
                $"Telemetry request failed with {(int)response.StatusCode} {response.StatusCode}.",
                string.IsNullOrWhiteSpace(detail) ? null : detail,
                response.StatusCode);
        }

        var payload = await response
            .Content
            .ReadFromJsonAsync<AgentMemoryTelemetryResponseDto>(ct)
            .ConfigureAwait(false);

        // A JSON body of literal null deserializes to null, so this throws even though the status
        // code was a success.
        if (payload is null)
        {
            throw new AgentMemoryTelemetryCliRequestException(
                "Telemetry request returned an empty payload.",
                null,
                response.StatusCode);
        }

        return payload;
    }

    public async Task<IReadOnlyList<AgentMemoryRecordDto>> ListAsync(
        AgentMemoryRecordsApiRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        var endpoint = BuildListEndpoint(request);

        using var message = new HttpRequestMessage(HttpMethod.Get, endpoint);
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (!string.IsNullOrWhiteSpace(request.AccessToken))
        {
            message.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", request.AccessToken);
        }

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new AgentMemoryTelemetryCliRequestException(
                $"Records request failed with {(int)response.StatusCode} {response.StatusCode}.",
                string.IsNullOrWhiteSpace(detail) ? null : detail,
                response.StatusCode);
        }

        // The records reply is expected to be a JSON array of record objects.
        var payload = await response
            .Content
            .ReadFromJsonAsync<IReadOnlyList<AgentMemoryRecordDto>>(ct)
            .ConfigureAwait(false);

        if (payload is null)
        {
            throw new AgentMemoryTelemetryCliRequestException(
                "Records request returned an empty payload.",
                null,
                response.StatusCode);
        }

        return payload;
    }

    /// <summary>
    /// Appends the optional filters in the fixed order agentId, tag, search, limit. The first
    /// filter present gets '?' and each later one gets '&amp;'; text values are percent-encoded and
    /// limit is written with invariant digits. For example, AgentId "bot 1" with Limit 5 gives
    /// "workspaces/{id}/agent-memory?agentId=bot%201&amp;limit=5", and no filters give a path with
    /// no query at all.
    /// </summary>
    private static Uri BuildListEndpoint(AgentMemoryRecordsApiRequest request)
    {
        var builder = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(request.AgentId))
        {
            builder.Append(builder.Length == 0 ? '?' : '&');
            builder.Append("agentId=");
            builder.Append(Uri.EscapeDataString(request.AgentId));
        }

        if (!string.IsNullOrWhiteSpace(request.Tag))
        {
            builder.Append(builder.Length == 0 ? '?' : '&');
            builder.Append("tag=");
            builder.Append(Uri.EscapeDataString(request.Tag));
        }

        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            builder.Append(builder.Length == 0 ? '?' : '&');
            builder.Append("search=");
            builder.Append(Uri.EscapeDataString(request.Search));
        }

        if (request.Limit is int limit)
        {
            builder.Append(builder.Length == 0 ? '?' : '&');
            builder.Append("limit=");
            builder.Append(limit.ToString(CultureInfo.InvariantCulture));
        }

        // The path is relative, so a base path that ends in "/" is kept, as in the telemetry endpoint.
        var path = $"workspaces/{request.WorkspaceId:D}/agent-memory{builder}";
        return new Uri(request.ApiBaseUri, path);
    }
}

/// <summary>
/// Carries the HTTP status code and the optional response body of a failed API call; ExecuteAsync
/// maps it to the RequestFailed exit code and passes Detail on as ErrorDetail.
/// </summary>
public sealed class AgentMemoryTelemetryCliRequestException : Exception
{
    public AgentMemoryTelemetryCliRequestException(
        string message,
        string? detail,
        HttpStatusCode statusCode)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string? Detail { get; }
    public HttpStatusCode StatusCode { get; }
}
