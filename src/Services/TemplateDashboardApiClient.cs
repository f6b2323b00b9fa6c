using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Handles interactions with the WelsaTo API surface for template dashboards.
/// </summary>
public sealed class TemplateDashboardApiClient : ITemplateDashboardApiClient
{
    /// <summary>
    /// A single shared header value is reused by every request from this client.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="TemplateDashboardApiClient"/> class.
    /// </summary>
    /// <param name="httpClient">The HTTP client to use for requests.</param>
    public TemplateDashboardApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<TemplateDashboardDto> GetDashboardAsync(TemplateDashboardApiContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        
        // The GUID uses the "D" format (hyphenated, no braces). As with task routing, the path is
        // relative, so a base path that ends in "/" is kept.
        var endpoint = new Uri(context.ApiBaseUri, $"api/workspaces/{context.WorkspaceId:D}/templates/dashboard");
        using var message = new HttpRequestMessage(HttpMethod.Get, endpoint);
        ApplyHeaders(message, context.AccessToken);

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        // Non-success statuses throw before any JSON read, so a failure body is never parsed as a
        // dashboard.
        await EnsureSuccessAsync(response).ConfigureAwait(false);

        // This read passes no serializer options, so it uses the System.Net.Http.Json defaults.
        var payload = await response.Content.ReadFromJsonAsync<TemplateDashboardDto>(ct).ConfigureAwait(false);
        // A JSON null body throws with the success status code attached, so callers can tell it
        // apart from an HTTP failure.
        return payload ?? throw new TemplateDashboardCliRequestException("Template dashboard request returned an empty payload.", null, response.StatusCode);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // Unlike the routing client, this detail is kept untrimmed, and the read does not observe
        // the cancellation token.
        var detail = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        throw new TemplateDashboardCliRequestException(
            $"Template dashboard request failed with {(int)response.StatusCode} {response.StatusCode}.",
            string.IsNullOrWhiteSpace(detail) ? null : detail,
            response.StatusCode);
    }

    private static void ApplyHeaders(HttpRequestMessage message, string? accessToken)
    {
        // Clearing first keeps this product value the only User-Agent, even if the message already
        // carried one.
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }
}

/// <summary>
/// Context information for template dashboard API requests.
/// </summary>
/// <param name="WorkspaceId">The workspace identifier.</param>
/// <param name="ApiBaseUri">The base URI of the WelsaTo API.</param>
/// <param name="AccessToken">Optional access token for authenticated requests.</param>
public sealed record TemplateDashboardApiContext(Guid WorkspaceId, Uri ApiBaseUri, string? AccessToken);

/// <summary>
/// Base exception for CLI template dashboard operations.
/// </summary>
public class TemplateDashboardCliException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TemplateDashboardCliException"/> class.
    /// </summary>
    public TemplateDashboardCliException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TemplateDashboardCliException"/> class with a specified error message.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public TemplateDashboardCliException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TemplateDashboardCliException"/> class with a specified error message and a reference to the inner exception.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public TemplateDashboardCliException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Exception thrown when a template dashboard CLI request fails.
/// </summary>
public sealed class TemplateDashboardCliRequestException : TemplateDashboardCliException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TemplateDashboardCliRequestException"/> class.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="detail">Optional additional error detail.</param>
    /// <param name="statusCode">The HTTP status code.</param>
    public TemplateDashboardCliRequestException(string message, string? detail, HttpStatusCode statusCode) : base(message)
    {
        // StatusCode is always set, even for an empty payload returned with a success status.
        Detail = detail;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Gets the additional error detail, if available.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// Gets the HTTP status code.
    /// </summary>
    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Exception thrown when template dashboard CLI validation fails.
/// </summary>
public sealed class TemplateDashboardCliValidationException : TemplateDashboardCliException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TemplateDashboardCliValidationException"/> class.
    /// </summary>
    /// <param name="message">The validation error message.</param>
    public TemplateDashboardCliValidationException(string message) : base(message)
    {
    }
}
