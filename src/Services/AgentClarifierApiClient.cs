/*
 * Wraps the HTTP calls for a task's clarifier: fetching its state, starting it, posting responses
 * and resolving it. Each public method checks its arguments and builds an absolute URI from the
 * context's base URI and task id. It then adds the shared headers through ApplyHeaders, sends with
 * the injected HttpClient and passes the response to ReadStateAsync. ReadStateAsync either returns
 * a deserialized ClarifierStateDto or throws ClarifierCliRequestException. Request and response
 * bodies share one static set of serializer options. The only instance state is the HttpClient, so
 * the calls need no particular order.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Issues clarifier requests against the WelsaTo API.
/// </summary>
public sealed class AgentClarifierApiClient : IAgentClarifierApiClient
{
    /// <summary>
    /// One shared value; ApplyHeaders clears any existing User-Agent entries before adding it, so
    /// this is the only product token sent.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");
    /// <summary>
    /// Payloads are written in camelCase, and reading ignores case, so response fields bind whether
    /// the server sends "taskId" or "TaskId".
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Supplied by the caller and never disposed by this class.
    /// </summary>
    private readonly HttpClient _httpClient;

    public AgentClarifierApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<ClarifierStateDto> GetAsync(ClarifierApiContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var requestUri = new Uri(context.ApiBaseUri, $"api/tasks/{context.TaskId:D}/clarifier");
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(request, context.AccessToken);

        // The response is disposed only after ReadStateAsync has finished reading its content.
        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        return await ReadStateAsync(response, ct).ConfigureAwait(false);
    }

    public async Task<ClarifierStateDto> StartAsync(
        ClarifierApiContext context,
        ClarifierStartPayload payload,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(payload);

        // Same path as GetAsync; only the POST method and the JSON body mark this as a start
        // request.
        var requestUri = new Uri(context.ApiBaseUri, $"api/tasks/{context.TaskId:D}/clarifier");
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = JsonContent.Create(payload, options: SerializerOptions)
        };

        ApplyHeaders(request, context.AccessToken);

        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        return await ReadStateAsync(response, ct).ConfigureAwait(false);
    }

    public async Task<ClarifierStateDto> RespondAsync(
        ClarifierApiContext context,
        ClarifierResponsePayload payload,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(payload);

        var requestUri = new Uri(context.ApiBaseUri, $"api/tasks/{context.TaskId:D}/clarifier/responses");
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = JsonContent.Create(payload, options: SerializerOptions)
        };

        ApplyHeaders(request, context.AccessToken);

        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        return await ReadStateAsync(response, ct).ConfigureAwait(false);
    }

    public async Task<ClarifierStateDto> ResolveAsync(
        ClarifierApiContext context,
        ClarifierResolutionPayload payload,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(payload);

        var requestUri = new Uri(context.ApiBaseUri, $"api/tasks/{context.TaskId:D}/clarifier/resolve");
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = JsonContent.Create(payload, options: SerializerOptions)
        };

        ApplyHeaders(request, context.AccessToken);

        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        return await ReadStateAsync(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Any 2xx status is treated as success and the body is parsed as state. For other statuses the
    /// raw body is read as text and thrown as the exception's detail. For example, a 404 gives the
    /// message "Clarifier request failed with 404 NotFound.".
    /// </summary>
    private static async Task<ClarifierStateDto> ReadStateAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            var state = await response.Content.ReadFromJsonAsync<ClarifierStateDto>(SerializerOptions, ct)
                .ConfigureAwait(false);

            // A 2xx body holding the JSON literal null deserializes to null and is reported as an
            // error with no detail.
            if (state is null)
            {
                throw new ClarifierCliRequestException("Clarifier request returned an empty payload.", null, response.StatusCode);
            }

            return state;
        }

        // A blank or whitespace-only error body becomes a null detail, so callers never see empty
        // detail text.
        var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new ClarifierCliRequestException(
            $"Clarifier request failed with {(int)response.StatusCode} {response.StatusCode}.",
            string.IsNullOrWhiteSpace(detail) ? null : detail,
            response.StatusCode);
    }

    /// <summary>
    /// Adds the User-Agent and an Accept header for application/json. Authorization is set only for
    /// a non-blank token, so a null or whitespace token sends the request with no credentials.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage message, string? accessToken)
    {
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

    }
}
