/*
 * Calls the lifecycle promotion endpoints of the WelsaTo HTTP API for one workspace template, to
 * read its timeline or to approve or reject a promotion. Each call builds a path from the
 * context's workspace id and template name and resolves it against the context's base URI. It
 * applies the same headers, sends through the injected HttpClient, and either deserializes the
 * JSON body or throws TemplateLifecycleCliRequestException. Approve and reject share
 * SubmitDecisionAsync and differ only in the last path segment. The request exception carries the
 * HTTP status and any response body, so callers can report the failure.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>Describes the authenticated workspace lifecycle request target.</summary>
/// <param name="WorkspaceId">Workspace identifier.</param>
/// <param name="TemplateName">Template slug to inspect or decide.</param>
/// <param name="ApiBaseUri">WelsaTo API base URI.</param>
/// <param name="AccessToken">Authenticated user's bearer token.</param>
public sealed record TemplateLifecycleApiContext(Guid WorkspaceId, string TemplateName, Uri ApiBaseUri, string AccessToken);

/// <summary>Thin client for the WelsaTo lifecycle promotion API.</summary>
public sealed class TemplateLifecycleApiClient : ITemplateLifecycleApiClient
{
    /// <summary>
    /// One shared product token, sent as the User-Agent on every request.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");

    private readonly HttpClient _httpClient;

    public TemplateLifecycleApiClient(HttpClient httpClient)
    {
        // Stored without a null check, and the class never disposes the client.
        _httpClient = httpClient;
    }

    public async Task<TemplateLifecycleTimelineDto> GetTimelineAsync(TemplateLifecycleApiContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The relative path is resolved against ApiBaseUri with standard URI rules, so a base
        // whose path lacks a trailing slash loses its last segment. The template name is
        // data-escaped, so a '/' in it becomes %2F and stays inside one segment. The GUID uses the
        // hyphenated D format.
        var path = $"api/workspaces/{context.WorkspaceId:D}/templates/lifecycle/{Uri.EscapeDataString(context.TemplateName)}";
        using HttpRequestMessage message = new(HttpMethod.Get, new Uri(context.ApiBaseUri, path));
        ApplyHeaders(message, context.AccessToken);
        // The using declarations dispose the request and response when the method returns, after
        // the body has been read.
        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        // Errors throw before deserialization, so a failure body is never parsed as a timeline.
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        // A body that deserializes to null, such as the JSON literal null, becomes a request
        // exception carrying the success status code.
        return await response.Content.ReadFromJsonAsync<TemplateLifecycleTimelineDto>(ct).ConfigureAwait(false)
               ?? throw new TemplateLifecycleCliRequestException("Template lifecycle request returned an empty payload.", null, response.StatusCode);
    }

    public async Task<TemplateLifecyclePromotionDto> ApproveAsync(TemplateLifecycleApiContext context, Guid promotionId, TemplateLifecyclePromotionDecision decision, CancellationToken ct)
    {
        return await SubmitDecisionAsync(context, promotionId, decision, "approve", ct).ConfigureAwait(false);
    }

    public async Task<TemplateLifecyclePromotionDto> RejectAsync(TemplateLifecycleApiContext context, Guid promotionId, TemplateLifecyclePromotionDecision decision, CancellationToken ct)
    {
        return await SubmitDecisionAsync(context, promotionId, decision, "reject", ct).ConfigureAwait(false);
    }

    private async Task<TemplateLifecyclePromotionDto> SubmitDecisionAsync(TemplateLifecycleApiContext context, Guid promotionId, TemplateLifecyclePromotionDecision decision, string action, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(decision);
        // Extends the timeline path with the promotion id and the action, for example
        // `.../promotions/{id}/reject`. The body is a JSON object with reviewer and notes
        // properties taken from the decision.
        var path = $"api/workspaces/{context.WorkspaceId:D}/templates/lifecycle/{Uri.EscapeDataString(context.TemplateName)}/promotions/{promotionId:D}/{action}";
        using HttpRequestMessage message = new(HttpMethod.Post, new Uri(context.ApiBaseUri, path))
        {
            Content = JsonContent.Create(new
            {
                reviewer = decision.Reviewer,
                notes = decision.Notes
            })
        };
        ApplyHeaders(message, context.AccessToken);
        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<TemplateLifecyclePromotionDto>(ct).ConfigureAwait(false)
               ?? throw new TemplateLifecycleCliRequestException("Template lifecycle promotion request returned an empty payload.", null, response.StatusCode);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read only on failure, and a blank body gives a null Detail.
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The message holds the numeric code and the enum name, for example `failed with 404
        // NotFound.`
        throw new TemplateLifecycleCliRequestException($"Template lifecycle request failed with {(int)response.StatusCode} {response.StatusCode}.", string.IsNullOrWhiteSpace(body) ? null : body, response.StatusCode);
    }

    private static void ApplyHeaders(HttpRequestMessage message, string accessToken)
    {
        // Clearing first leaves exactly one User-Agent value on the request.
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // A blank token sends the request without an Authorization header instead of failing.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }
}

/// <summary>Exception raised when lifecycle API calls fail for CLI commands.</summary>
public sealed class TemplateLifecycleCliRequestException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="TemplateLifecycleCliRequestException" /> class.</summary>
    public TemplateLifecycleCliRequestException(string message, string? detail, HttpStatusCode statusCode)
        : base(message)
    {
        StatusCode = statusCode;
        Detail = detail;
    }

    /// <summary>Gets the HTTP status code associated with the failure.</summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>Gets the raw response body when available.</summary>
    public string? Detail { get; }
}

/// <summary>Exception raised when workspace lifecycle CLI input is rejected before invoking the API.</summary>
public sealed class TemplateLifecycleCliValidationException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="TemplateLifecycleCliValidationException" /> class.</summary>
    public TemplateLifecycleCliValidationException(string message)
        : base(message)
    {
    }
}
