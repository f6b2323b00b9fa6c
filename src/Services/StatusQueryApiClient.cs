/*
 * Sends one status query to the HTTP API as a JSON POST and returns the deserialized response.
 * ExecuteAsync builds the workspace endpoint from the request's base URI and adds the product
 * User-Agent, a JSON Accept header and an optional bearer token. Non-success replies and null
 * bodies become StatusQueryCliRequestException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;
using WelsaTo.Core.StatusQueries;

namespace WelsaTo.Cli.Services;

public sealed class StatusQueryApiClient : IStatusQueryApiClient
{
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");

    private readonly HttpClient httpClient;

    public StatusQueryApiClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<StatusQueryResponseDto> ExecuteAsync(StatusQueryApiRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The path is resolved relative to the base, so the base needs a trailing slash to keep
        // its last segment: a base ending in /api/ keeps api, while one ending in /api loses it.
        var endpoint = new Uri(request.ApiBaseUri, $"workspaces/{request.WorkspaceId:D}/status/queries");
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(request.Payload)
        };

        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // With a blank token no Authorization header is set.
        if (!string.IsNullOrWhiteSpace(request.AccessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.AccessToken);
        }

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The message carries both the numeric code and its name, such as 404 NotFound; a
            // blank body becomes a null Detail.
            throw new StatusQueryCliRequestException(
                $"Status query failed with {(int)response.StatusCode} {response.StatusCode}.",
                string.IsNullOrWhiteSpace(detail) ? null : detail,
                response.StatusCode);
        }

        var payload = await response.Content.ReadFromJsonAsync<StatusQueryResponseDto>(ct).ConfigureAwait(false);
        // A body that deserializes to null, such as a JSON null literal, is still reported as a
        // request failure.
        if (payload is null)
        {
            throw new StatusQueryCliRequestException(
                "Status query returned an empty payload.",
                null,
                response.StatusCode);
        }

        return payload;
    }
}
