using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Concrete HTTP client for submitting CLI feedback payloads to the WelsaTo.API service.
/// </summary>
public sealed class FeedbackApiClient : IFeedbackApiClient
{
    /// <summary>
    /// One static header value is shared by every request.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new ProductInfoHeaderValue("welsato-cli", "0.1.0");
    private readonly HttpClient httpClient;

    public FeedbackApiClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    /// <summary>
    /// Submits feedback by issuing a POST to the workspace feedback endpoint.
    /// </summary>
    public async Task SubmitAsync(FeedbackApiRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        var relativePath = new Uri($"workspaces/{request.WorkspaceId:D}/feedback", UriKind.Relative);
        var absoluteUri = new Uri(request.ApiBaseUri, relativePath);
        using var message = new HttpRequestMessage(HttpMethod.Post, absoluteUri);
        message.Content = JsonContent.Create(request.Payload);
        // Clears any default User-Agent set on the HttpClient so only this product value is sent.
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Without a token the request is sent unauthenticated instead of failing locally.
        if (!string.IsNullOrWhiteSpace(request.AccessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.AccessToken);
        }

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);

        // Non-success responses surface as FeedbackCliRequestException carrying the raw body,
        // which the handler maps to its RequestFailed exit code.
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new FeedbackCliRequestException(
                $"Feedback submission failed with {(int)response.StatusCode} {response.StatusCode}.",
                string.IsNullOrWhiteSpace(detail) ? null : detail,
                response.StatusCode);
        }
    }
}

/// <summary>
/// Represents an error that occurs when interacting with the WelsaTo feedback API.
/// </summary>
public sealed class FeedbackCliRequestException : Exception
{
    public FeedbackCliRequestException(
        string message,
        string? detail = null,
        System.Net.HttpStatusCode? statusCode = null)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Gets the optional response detail returned by the API.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// Gets the HTTP status code associated with the failure.
    /// </summary>
    public System.Net.HttpStatusCode? StatusCode { get; }
}
