/*
 * Queries an agent registry over HTTP GET and turns its JSON array reply into a list of
 * OpenMcpAgentDescriptor. Each public query method validates its arguments and builds an endpoint
 * relative to context.ApiBaseUri, with query values escaped. It then hands off to SendAsync, which
 * applies the headers, sends the request and raises McpAgentsCliRequestException for non-success
 * statuses. SendAsync also deserializes the body, returning an empty array instead of null when
 * there is no content.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelsaTo.Agents.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// HTTP-backed implementation of <see cref="IMcpAgentsApiClient"/> that targets the WelsaTo API.
/// </summary>
public sealed class McpAgentsApiClient : IMcpAgentsApiClient
{
    /// <summary>
    /// Shared by every request; ApplyHeaders clears existing User-Agent entries before adding it,
    /// so this is the only product token sent.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON properties bind to the descriptor's PascalCase
    /// properties; kept static so the serializer's metadata cache is reused across calls.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Injected and never disposed here, so the caller owns the client's lifetime and
    /// configuration.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="McpAgentsApiClient"/> class.
    /// </summary>
    /// <param name="httpClient">The configured <see cref="HttpClient"/> instance.</param>
    public McpAgentsApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OpenMcpAgentDescriptor>> GetAllAsync(McpAgentsApiContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var endpoint = new Uri(context.ApiBaseUri, "api/mcp/agents");
        return SendAsync(context, endpoint, ct);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OpenMcpAgentDescriptor>> GetByCapabilityAsync(McpAgentsApiContext context, string capability, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(capability);

        // Escaping keeps user input inside one query value, e.g. "code review" becomes
        // "code%20review" and "a&b" becomes "a%26b" instead of starting a new parameter.
        var endpoint = new Uri(context.ApiBaseUri, $"api/mcp/agents/by-capability?capability={Uri.EscapeDataString(capability)}");
        return SendAsync(context, endpoint, ct);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OpenMcpAgentDescriptor>> GetByCapabilityAndRepositoryAsync(
        McpAgentsApiContext context,
        string capability,
        string repositoryType,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(capability);
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryType);

        var endpoint = new Uri(
            context.ApiBaseUri,
            $"api/mcp/agents/match?capability={Uri.EscapeDataString(capability)}&repositoryType={Uri.EscapeDataString(repositoryType)}");

        return SendAsync(context, endpoint, ct);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<OpenMcpAgentDescriptor>> GetByRepositoryAsync(McpAgentsApiContext context, string repositoryType, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(repositoryType);

        var endpoint = new Uri(context.ApiBaseUri, $"api/mcp/agents/by-repository?repositoryType={Uri.EscapeDataString(repositoryType)}");
        return SendAsync(context, endpoint, ct);
    }

    private async Task<IReadOnlyList<OpenMcpAgentDescriptor>> SendAsync(McpAgentsApiContext context, Uri endpoint, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        ApplyHeaders(request, context.AccessToken);

        // Disposing the response also releases its content, so every read of the body below must
        // finish before the method returns.
        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The body is read before throwing so the server's explanation travels as Detail; a
            // blank body becomes null Detail.
            var error = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // For example, a 404 produces "OpenMCP registry request failed with 404 NotFound."
            throw new McpAgentsCliRequestException(
                $"OpenMCP registry request failed with {(int)response.StatusCode} {response.StatusCode}.",
                string.IsNullOrWhiteSpace(error) ? null : error,
                response.StatusCode);
        }

        // Only an explicit zero length short-circuits; an unknown length, such as a chunked reply,
        // is null and falls through to the reads below.
        if (response.Content.Headers.ContentLength == 0)
        {
            return Array.Empty<OpenMcpAgentDescriptor>();
        }

        // JSON-LD is read straight from the stream; a literal JSON null reply deserializes to null
        // and is mapped to an empty array.
        if (response.Content.Headers?.ContentType?.MediaType == "application/ld+json")
        {
            var jsonLd = await response.Content.ReadFromJsonAsync<List<OpenMcpAgentDescriptor>>(SerializerOptions, ct).ConfigureAwait(false);
            return jsonLd ?? (IReadOnlyList<OpenMcpAgentDescriptor>)Array.Empty<OpenMcpAgentDescriptor>();
        }

        // Other media types are read as text first, so a whitespace-only body returns empty
        // instead of making the deserializer throw.
        var payload = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(payload))
        {
            return Array.Empty<OpenMcpAgentDescriptor>();
        }

        // A body that is not a JSON array throws JsonException, which the command handler reports
        // as an unexpected error.
        var results = JsonSerializer.Deserialize<List<OpenMcpAgentDescriptor>>(payload, SerializerOptions);
        return results ?? (IReadOnlyList<OpenMcpAgentDescriptor>)Array.Empty<OpenMcpAgentDescriptor>();
    }

    private static void ApplyHeaders(HttpRequestMessage request, string? accessToken)
    {
        request.Headers.UserAgent.Clear();
        request.Headers.UserAgent.Add(UserAgent);
        // Both types are offered without quality values, leaving the choice between JSON-LD and
        // plain JSON to the server.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/ld+json"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // With a blank or missing token, no Authorization header is added and the request goes out
        // unauthenticated.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }
}
