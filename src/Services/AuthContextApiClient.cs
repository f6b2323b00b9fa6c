/*
 * Sends one GET to the auth context endpoint under a caller-supplied API base and returns the
 * deserialized AuthContextDto. Non-success statuses and a null body are turned into
 * AuthCliRequestException. The HttpClient is injected and not disposed here.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// HTTP client for invoking the WelsaTo API auth context endpoint.
/// </summary>
public sealed class AuthContextApiClient : IAuthContextApiClient
{
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");

    private readonly HttpClient _httpClient;

    public AuthContextApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<AuthContextDto> GetAsync(AuthContextApiRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Resolved as a relative URI, so a base without a trailing slash loses its last path
        // segment. A base path of /v1 becomes /api/auth/context, while /v1/ becomes
        // /v1/api/auth/context.
        var requestUri = new Uri(request.ApiBaseUri, "api/auth/context");

        using var httpRequest = new HttpRequestMessage(HttpMethod.Get, requestUri);
        httpRequest.Headers.UserAgent.Clear();
        httpRequest.Headers.UserAgent.Add(UserAgent);
        httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Without a non-blank token, the request is sent with no Authorization header.
        if (!string.IsNullOrWhiteSpace(request.AccessToken))
        {
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.AccessToken);
        }

        using var response = await _httpClient.SendAsync(httpRequest, ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The response body is kept as the exception's detail (null when blank), together with
            // the status code.
            var errorBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new AuthCliRequestException(
                $"Auth context request failed with {(int)response.StatusCode} {response.StatusCode}.",
                string.IsNullOrWhiteSpace(errorBody) ? null : errorBody,
                response.StatusCode);
        }

        var payload = await response.Content.ReadFromJsonAsync<AuthContextDto>(cancellationToken: ct)
            .ConfigureAwait(false);

        // A body of JSON null deserializes to null and is treated as a failure even though the
        // status was successful.
        if (payload is null)
        {
            throw new AuthCliRequestException(
                "Auth context request returned an empty payload.",
                detail: null,
                response.StatusCode);
        }

        return payload;
    }
}
