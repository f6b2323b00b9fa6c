/*
 * Sends a heartbeat trigger for one task to the WelsaTo HTTP API and returns the snapshot from the
 * response body. The base address, bearer token and task id come from TaskHeartbeatApiContext.
 * Failures surface as TaskHeartbeatCliRequestException, carrying the status text and the response
 * body, and the command handler maps them to an exit code.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelsaTo.Tasks.ContextSync;

namespace WelsaTo.Cli.Services;

public sealed class TaskHeartbeatApiClient : ITaskHeartbeatApiClient
{
    /// <summary>
    /// Case-insensitive names let response properties match the snapshot type whatever their
    /// casing.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _httpClient;

    public TaskHeartbeatApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<TaskContextHeartbeatSnapshot?> TriggerAsync(TaskHeartbeatApiContext context, TaskContextHeartbeatTriggerRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        var endpoint = new Uri(context.ApiBaseUri, $"api/tasks/{context.TaskId:D}/context/heartbeat");

        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(request, options: SerializerOptions)
        };

        // A blank token sends the request without an Authorization header.
        if (!string.IsNullOrWhiteSpace(context.AccessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken);
        }

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // For example, a 404 gives "Heartbeat trigger failed with status 404 (NotFound).",
            // with the trimmed body as Detail, or null for an empty body.
            var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var reason = $"Heartbeat trigger failed with status {(int)response.StatusCode} ({response.StatusCode}).";
            throw new TaskHeartbeatCliRequestException(
                reason,
                string.IsNullOrWhiteSpace(detail) ? null : detail.Trim());
        }

        // A body of JSON null deserializes to null and is turned into an error, so this method
        // never returns null despite its nullable return type.
        return await response.Content.ReadFromJsonAsync<TaskContextHeartbeatSnapshot>(SerializerOptions, ct).ConfigureAwait(false)
               ?? throw new TaskHeartbeatCliRequestException("Heartbeat trigger returned an empty response.");
    }
}

public sealed record TaskHeartbeatApiContext(Guid TaskId, Uri ApiBaseUri, string AccessToken);

public sealed class TaskHeartbeatCliValidationException : Exception
{
    public TaskHeartbeatCliValidationException(string message) : base(message)
    {
    }
}

/// <summary>
/// Detail holds the server's response text separately from the short message.
/// </summary>
public sealed class TaskHeartbeatCliRequestException : Exception
{
    public TaskHeartbeatCliRequestException(string message, string? detail = null) : base(message)
    {
        Detail = detail;
    }

    public string? Detail { get; }
}
