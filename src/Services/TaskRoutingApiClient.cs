using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Core.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Handles interactions with the WelsaTo API surface for task routing.
/// </summary>
public sealed class TaskRoutingApiClient : ITaskRoutingApiClient
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="TaskRoutingApiClient"/> class.
    /// </summary>
    /// <param name="httpClient">The HTTP client to use for requests.</param>
    public TaskRoutingApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<TaskResult> RouteAsync(TaskRoutingApiContext context, WorkItem workItem, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(workItem);

        var endpoint = new Uri(context.ApiBaseUri, "api/tasks");
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint);
        message.Content = JsonContent.Create(workItem, options: SerializerOptions);

        // The token is sent as a Bearer header only when it is non-blank; otherwise the request
        // goes out without authorization.
        if (!string.IsNullOrWhiteSpace(context.AccessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken);
        }

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            // A success response whose body is the JSON literal null becomes an exception, so
            // callers never get a null result.
            return await response.Content.ReadFromJsonAsync<TaskResult>(SerializerOptions, ct).ConfigureAwait(false)
                   ?? throw new TaskRoutingCliRequestException("Task routing returned an empty response.");
        }

        // On failure the raw body is trimmed and kept as Detail; a blank body gives a null Detail.
        var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new TaskRoutingCliRequestException(
            $"Task routing failed with status {(int)response.StatusCode} ({response.StatusCode}).",
            string.IsNullOrWhiteSpace(detail) ? null : detail.Trim());
    }
}

/// <summary>
/// Context information for task routing API requests.
/// </summary>
/// <param name="ApiBaseUri">The base URI of the WelsaTo API.</param>
/// <param name="AccessToken">Optional access token for authenticated requests.</param>
public sealed record TaskRoutingApiContext(Uri ApiBaseUri, string? AccessToken);

/// <summary>
/// Exception thrown when a task routing request fails.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="TaskRoutingCliRequestException"/> class.
/// </remarks>
/// <param name="message">The error message.</param>
/// <param name="detail">Optional additional error detail.</param>
public sealed class TaskRoutingCliRequestException(string message, string? detail = null) : Exception(message)
{
    /// <summary>
    /// Gets the additional error detail, if available.
    /// </summary>
    public string? Detail { get; } = detail;
}
