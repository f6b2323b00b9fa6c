/*
 * Fetches workspace diagnostics from the API with one authenticated GET and returns the parsed
 * result. RunAsync builds the URL from the context and sets headers through ApplyHeaders.
 * EnsureSuccessAsync then turns any non-success status into a DoctorCliRequestException before the
 * JSON body is read.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents a workspace doctor api client.
/// </summary>
public sealed class WorkspaceDoctorApiClient : IWorkspaceDoctorApiClient
{
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkspaceDoctorApiClient"/> class.
    /// </summary>
    /// <param name="httpClient">The http client.</param>
    public WorkspaceDoctorApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Executes the async operation.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>A task containing the result.</returns>
    public async System.Threading.Tasks.Task<WorkspaceDoctorResultCliDto> RunAsync(WorkspaceDoctorApiContext context, System.Threading.CancellationToken ct)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        var relative = $"api/workspaces/{context.WorkspaceId:D}/doctor";
        // The relative path has no leading slash, so it is resolved against the base URI's last
        // slash. A base path ending in "/v1/" keeps v1, while one ending in "/v1" loses it.
        var uri = new Uri(context.ApiBaseUri, relative);

        using var message = new HttpRequestMessage(HttpMethod.Get, uri);
        ApplyHeaders(message, context.AccessToken);

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);

        var payload = await response.Content.ReadFromJsonAsync<WorkspaceDoctorResultCliDto>(ct).ConfigureAwait(false);
        // A JSON null body yields a failed result with no checks, stamped with the current UTC
        // time, instead of a null return.
        return payload ?? new WorkspaceDoctorResultCliDto
        {
            WorkspaceId = context.WorkspaceId,
            Timestamp = DateTimeOffset.UtcNow,
            Checks = Array.Empty<WorkspaceDoctorCheckCliDto>(),
            IsSuccess = false
        };
    }

    /// <summary>
    /// Existing User-Agent and Accept values are cleared first so that each request carries exactly
    /// one of each. A blank token sends no Authorization header.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage message, string accessToken)
    {
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Clear();
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    private static async System.Threading.Tasks.Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // A non-blank error body becomes the message; otherwise the status is described, for
        // example "Workspace diagnostics failed with 404 NotFound." The raw body and the status
        // code are passed along as well.
        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        throw new DoctorCliRequestException(
            string.IsNullOrWhiteSpace(content)
                ? $"Workspace diagnostics failed with {(int)response.StatusCode} {response.StatusCode}."
                : content,
            content,
            response.StatusCode);
    }
}
