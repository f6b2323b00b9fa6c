/*
 * Talks to the HTTP endpoint for a work item's transitions and defines the two exception types
 * used for transition commands. Both client methods build the same URL from the context's base
 * address, project key and work-item id, send it with a bearer token, and on success read a JSON
 * body with case-insensitive property matching. A non-success status throws
 * WorkItemTransitionsCliRequestException, which carries the status code and the trimmed response
 * body as detail.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Exception raised when a workspace transition request fails.
/// </summary>
public sealed class WorkItemTransitionsCliRequestException : Exception
{
    /// <summary>
    /// Detail holds the trimmed response body, or null when the body was blank.
    /// </summary>
    public WorkItemTransitionsCliRequestException(string message, string? detail, HttpStatusCode statusCode)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string? Detail { get; }

    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Exception raised when the CLI receives invalid input for transition apply commands.
/// </summary>
public sealed class WorkItemTransitionsCliValidationException : Exception
{
    public WorkItemTransitionsCliValidationException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Standard workspace transitions API client for the WelsaTo CLI.
/// </summary>
public sealed class WorkItemTransitionsApiClient : IWorkItemTransitionsApiClient
{
    /// <summary>
    /// A single shared instance is used for both reading responses and building request content.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The HttpClient is supplied from outside and is not disposed here. Only the per-call request
    /// and response are disposed.
    /// </summary>
    private readonly HttpClient _httpClient;

    public WorkItemTransitionsApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<WorkItemTransitionDto>> ListTransitionsAsync(WorkItemTransitionsApiContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var uri = new Uri(
            context.ApiBaseUri,
            $"api/projects/{Uri.EscapeDataString(context.ProjectKey)}/items/{Uri.EscapeDataString(context.WorkItemId)}/transitions");

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken);

        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadFromJsonAsync<List<WorkItemTransitionDto>>(SerializerOptions, ct).ConfigureAwait(false);
            // A JSON body of literal null becomes an empty list, so callers never receive null.
            return payload ?? new List<WorkItemTransitionDto>();
        }

        // The message includes the number and the name, for example "status 404 (NotFound)". A
        // whitespace-only body gives a null detail.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new WorkItemTransitionsCliRequestException(
            $"Transition discovery failed with status {(int)response.StatusCode} ({response.StatusCode}).",
            string.IsNullOrWhiteSpace(body) ? null : body.Trim(),
            response.StatusCode);
    }

    public async Task<WorkItemTransitionApplyResponseDto> ApplyTransitionAsync(WorkItemTransitionsApiContext context, WorkItemTransitionApplyRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        var uri = new Uri(
            context.ApiBaseUri,
            $"api/projects/{Uri.EscapeDataString(context.ProjectKey)}/items/{Uri.EscapeDataString(context.WorkItemId)}/transitions");

        using var message = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(request, options: SerializerOptions)
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken);

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            var payload = await response.Content
                .ReadFromJsonAsync<WorkItemTransitionApplyResponseDto>(SerializerOptions, ct)
                .ConfigureAwait(false);

            // A null payload becomes a default response object instead of null.
            return payload ?? new WorkItemTransitionApplyResponseDto();
        }

        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new WorkItemTransitionsCliRequestException(
            $"Transition apply failed with status {(int)response.StatusCode} ({response.StatusCode}).",
            string.IsNullOrWhiteSpace(body) ? null : body.Trim(),
            response.StatusCode);
    }
}
