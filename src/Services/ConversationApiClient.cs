/*
 * Calls a conversations HTTP service for the command line and turns each response into a DTO or an
 * exception. Each public method builds a URI from the context's API base URI, keeping any base
 * path through CombinePaths. It then sets headers through ApplyHeaders, sends the request with the
 * injected HttpClient, and passes the response to EnsureSuccess before reading JSON. A null
 * payload becomes a ConversationCliRequestException carrying the status code. Endpoints for one
 * conversation need a non-blank identifier, escape it into the path and append a workspaceId
 * query; bad input found before sending raises ConversationCliValidationException instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Conversations;
using Microsoft.AspNetCore.WebUtilities;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Implements <see cref="IConversationApiClient"/> by invoking the Conversations API endpoints.
/// </summary>
public sealed class ConversationApiClient : IConversationApiClient
{
    /// <summary>
    /// Product token sent as the User-Agent on every request built here; ApplyHeaders clears the
    /// message's User-Agent list before adding it, so it is the only entry set on the message
    /// itself.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new ProductInfoHeaderValue("welsato-cli", "0.1.0");

    /// <summary>
    /// Injected and shared by every call; this class never disposes it.
    /// </summary>
    private readonly HttpClient httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConversationApiClient"/> class.
    /// </summary>
    public ConversationApiClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<ConversationThreadDto> StartAsync(ConversationApiContext context, StartConversationRequestDto request, CancellationToken ct)
    {
        // Checked before any URI work so a null argument fails with ArgumentNullException instead
        // of failing later on ApiBaseUri.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        // The base path is kept, as in the other conversation endpoints.
        var requestUri = new UriBuilder(context.ApiBaseUri) { Path = CombinePaths(context.ApiBaseUri.AbsolutePath, "/api/conversations") }.Uri;
        // Each request message is created per call and disposed when the method returns, together
        // with the JSON content assigned to it.
        using var message = new HttpRequestMessage(HttpMethod.Post, requestUri);
        // JsonContent serializes the request when it is sent and labels the body as
        // application/json.
        message.Content = JsonContent.Create(request);
        ApplyHeaders(message, context.AccessToken);

        // The response stays undisposed until the method exits, which is after its body has been
        // read below.
        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        // Non-success responses throw here, so the deserialization below only runs on 2xx status
        // codes.
        await EnsureSuccess(response, ct).ConfigureAwait(false);

        // A body of JSON null gives null here and is turned into a request exception that keeps
        // the success status code.
        var dto = await response.Content.ReadFromJsonAsync<ConversationThreadDto>(ct).ConfigureAwait(false)
                  ?? throw new ConversationCliRequestException(
                      "Conversations API returned an empty payload when creating a thread.",
                      null,
                      response.StatusCode);

        return dto;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ConversationThreadDto>> ListThreadsAsync(ConversationApiContext context, ConversationThreadListOptions options, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(options);

        // Every filter below is read from the value Normalize returns, not from options directly.
        var normalized = options.Normalize();
        // Keys ignore case; take stays null when no limit is set, and QueryHelpers.AddQueryString
        // leaves out null values, so no empty take parameter is sent.
        var parameters = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["workspaceId"] = context.WorkspaceId.ToString("D", CultureInfo.InvariantCulture),
            ["take"] = normalized.Take?.ToString(CultureInfo.InvariantCulture),
        };

        // Blank or whitespace-only search text is left out of the query altogether.
        if (!string.IsNullOrWhiteSpace(normalized.Search))
        {
            parameters["search"] = normalized.Search;
        }

        if (normalized.Topic.HasValue)
        {
            parameters["topic"] = normalized.Topic.Value.ToString();
        }

        if (normalized.UpdatedAfter.HasValue)
        {
            // The round-trip "O" format with the invariant culture keeps the timestamp independent
            // of the machine's culture settings.
            parameters["updatedAfter"] = normalized.UpdatedAfter.Value.ToString("O", CultureInfo.InvariantCulture);
        }

        // Unlike the single-conversation endpoints, workspaceId travels in the parameters
        // dictionary here instead of going through ApplyWorkspaceQuery.
        var baseUri = new UriBuilder(context.ApiBaseUri) { Path = CombinePaths(context.ApiBaseUri.AbsolutePath, "/api/conversations") }.Uri;
        // AddQueryString escapes keys and values and joins with & when baseUri already carries a
        // query copied from ApiBaseUri.
        var requestUri = QueryHelpers.AddQueryString(baseUri.ToString(), parameters);

        using var message = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(message, context.AccessToken);

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccess(response, ct).ConfigureAwait(false);

        // The list is returned as deserialized; an empty JSON array gives an empty list, and only
        // JSON null is rejected.
        var threads = await response.Content.ReadFromJsonAsync<List<ConversationThreadDto>>(ct).ConfigureAwait(false)
                     ?? throw new ConversationCliRequestException(
                         "Conversations API returned an empty payload when listing threads.",
                         null,
                         response.StatusCode);

        return threads;
    }

    /// <inheritdoc />
    public async Task<ConversationThreadDto> GetThreadAsync(ConversationApiContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // With includeMessages false the path ends at the conversation itself, so the response is
        // the thread and not its messages.
        var requestUri = BuildConversationEndpoint(context, includeMessages: false);

        using var message = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(message, context.AccessToken);

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccess(response, ct).ConfigureAwait(false);

        var thread = await response.Content.ReadFromJsonAsync<ConversationThreadDto>(ct).ConfigureAwait(false)
                     ?? throw new ConversationCliRequestException(
                         "Conversations API returned an empty payload when retrieving a thread.",
                         null,
                         response.StatusCode);

        return thread;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ConversationMessageDto>> GetTranscriptAsync(ConversationApiContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Same messages path that AppendMessageAsync posts to; a GET on it is read as the full
        // list of messages.
        var requestUri = BuildConversationEndpoint(context, includeMessages: true);

        using var message = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(message, context.AccessToken);

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccess(response, ct).ConfigureAwait(false);

        var transcript = await response.Content.ReadFromJsonAsync<List<ConversationMessageDto>>(ct).ConfigureAwait(false)
                         ?? throw new ConversationCliRequestException(
                             "Conversations API returned an empty transcript payload.",
                             null,
                             response.StatusCode);

        return transcript;
    }

    /// <inheritdoc />
    public async Task<ConversationTranscriptExportCliDto> ExportTranscriptAsync(ConversationApiContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The export path ends in /export and, like the others, carries the workspaceId query.
        var requestUri = BuildExportEndpoint(context);

        using var message = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(message, context.AccessToken);

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccess(response, ct).ConfigureAwait(false);

        var export = await response.Content.ReadFromJsonAsync<ConversationTranscriptExportCliDto>(ct).ConfigureAwait(false)
                     ?? throw new ConversationCliRequestException(
                         "Conversations API returned an empty transcript export payload.",
                         null,
                         response.StatusCode);

        return export;
    }

    /// <inheritdoc />
    public async Task<ConversationMessageDto> AppendMessageAsync(ConversationApiContext context, AppendConversationMessageRequestDto request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        // A POST to the messages path adds one message; the created message is read back from the
        // response.
        var requestUri = BuildConversationEndpoint(context, includeMessages: true);
        using var message = new HttpRequestMessage(HttpMethod.Post, requestUri);
        message.Content = JsonContent.Create(request);
        ApplyHeaders(message, context.AccessToken);

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccess(response, ct).ConfigureAwait(false);

        var dto = await response.Content.ReadFromJsonAsync<ConversationMessageDto>(ct).ConfigureAwait(false)
                  ?? throw new ConversationCliRequestException(
                      "Conversations API returned an empty payload when appending a message.",
                      null,
                      response.StatusCode);

        return dto;
    }

    /// <inheritdoc />
    public async Task<ConversationMessageDto> RedactMessageAsync(ConversationApiContext context, Guid messageId, RedactConversationMessageRequestDto request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        // An empty GUID is rejected before any URI is built, so nothing is sent to the service.
        if (messageId == Guid.Empty)
        {
            throw new ConversationCliValidationException("MessageId is required for redaction.");
        }

        var requestUri = BuildRedactEndpoint(context, messageId);
        using var message = new HttpRequestMessage(HttpMethod.Post, requestUri);
        message.Content = JsonContent.Create(request);
        ApplyHeaders(message, context.AccessToken);

        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccess(response, ct).ConfigureAwait(false);

        var dto = await response.Content.ReadFromJsonAsync<ConversationMessageDto>(ct).ConfigureAwait(false)
                  ?? throw new ConversationCliRequestException(
                      "Conversations API returned an empty payload when redacting a message.",
                      null,
                      response.StatusCode);

        return dto;
    }

    /// <summary>
    /// Called on a freshly created message each time, so the Accept header added below cannot pile
    /// up across calls.
    /// </summary>
    private static void ApplyHeaders(HttpRequestMessage message, string accessToken)
    {
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // With a blank token no Authorization header is set on the message and the request goes
        // out without a bearer token.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    /// <summary>
    /// Conversation "a b/c" is escaped to "a%20b%2Fc", so a slash in the identifier stays inside
    /// one path segment instead of adding another.
    /// </summary>
    private static Uri BuildConversationEndpoint(ConversationApiContext context, bool includeMessages)
    {
        if (string.IsNullOrWhiteSpace(context.Conversation))
        {
            throw new ConversationCliValidationException("Conversation identifier is required.");
        }

        var escapedConversation = Uri.EscapeDataString(context.Conversation);
        var relativePath = includeMessages
            ? $"/api/conversations/{escapedConversation}/messages"
            : $"/api/conversations/{escapedConversation}";

        var builder = new UriBuilder(context.ApiBaseUri)
        {
            Path = CombinePaths(context.ApiBaseUri.AbsolutePath, relativePath),
        };

        // Merges the workspace parameter with any query already copied from ApiBaseUri.
        ApplyWorkspaceQuery(builder, context.WorkspaceId);
        return builder.Uri;
    }

    private static Uri BuildRedactEndpoint(ConversationApiContext context, Guid messageId)
    {
        if (string.IsNullOrWhiteSpace(context.Conversation))
        {
            throw new ConversationCliValidationException("Conversation identifier is required.");
        }

        var escapedConversation = Uri.EscapeDataString(context.Conversation);
        // The "D" format writes messageId as 32 hex digits in hyphenated groups, for a
        // 36-character segment.
        var relativePath = $"/api/conversations/{escapedConversation}/messages/{messageId:D}/redact";

        var builder = new UriBuilder(context.ApiBaseUri)
        {
            Path = CombinePaths(context.ApiBaseUri.AbsolutePath, relativePath),
        };

        ApplyWorkspaceQuery(builder, context.WorkspaceId);
        return builder.Uri;
    }

    private static Uri BuildExportEndpoint(ConversationApiContext context)
    {
        if (string.IsNullOrWhiteSpace(context.Conversation))
        {
            throw new ConversationCliValidationException("Conversation identifier is required.");
        }

        var escapedConversation = Uri.EscapeDataString(context.Conversation);
        var relativePath = $"/api/conversations/{escapedConversation}/export";

        var builder = new UriBuilder(context.ApiBaseUri)
        {
            Path = CombinePaths(context.ApiBaseUri.AbsolutePath, relativePath),
        };

        ApplyWorkspaceQuery(builder, context.WorkspaceId);
        return builder.Uri;
    }

    /// <summary>
    /// Joins a base path and a relative path with exactly one slash between them. Base "/v1/" with
    /// "/api/conversations" gives "/v1/api/conversations". Base "/", the AbsolutePath of a
    /// host-only URI, trims to empty and gives "/api/conversations".
    /// </summary>
    private static string CombinePaths(string basePath, string relativePath)
    {
        var normalizedBase = string.IsNullOrEmpty(basePath) ? string.Empty : basePath.TrimEnd('/');
        var normalizedRelative = relativePath.TrimStart('/');

        if (string.IsNullOrEmpty(normalizedBase))
        {
            return "/" + normalizedRelative;
        }

        // Trimming leading slashes from the base keeps the result from starting with "//".
        return string.Format(CultureInfo.InvariantCulture, "/{0}/{1}", normalizedBase.TrimStart('/'), normalizedRelative);
    }

    /// <summary>
    /// Appends workspaceId to whatever query the builder already holds. An existing "?region=eu"
    /// becomes "region=eu&amp;workspaceId=…". A workspaceId already present in the base query is
    /// not replaced, so both copies are sent.
    /// </summary>
    private static void ApplyWorkspaceQuery(UriBuilder builder, Guid workspaceId)
    {
        var workspaceFragment = BuildWorkspaceQuery(workspaceId);

        // UriBuilder.Query keeps its leading "?", so a lone "?" counts as an empty query.
        if (string.IsNullOrEmpty(builder.Query) || builder.Query == "?")
        {
            builder.Query = workspaceFragment;
            return;
        }

        // The leading "?" is stripped before joining because the Query setter adds it back.
        var currentQuery = builder.Query.TrimStart('?');
        builder.Query = string.IsNullOrEmpty(currentQuery)
            ? workspaceFragment
            : string.Create(CultureInfo.InvariantCulture, $"{currentQuery}&{workspaceFragment}");
    }

    private static string BuildWorkspaceQuery(Guid workspaceId)
        => string.Create(CultureInfo.InvariantCulture, $"workspaceId={workspaceId:D}");

    /// <summary>
    /// Turns any non-2xx response into a ConversationCliRequestException. A 404 gives the message
    /// "failed with 404 NotFound." and keeps the response body as Detail.
    /// </summary>
    private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The body is read with the caller's token, so cancelling during this read raises a
        // cancellation exception instead of the request exception.
        var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        throw new ConversationCliRequestException(
            $"Conversations API request failed with {(int)response.StatusCode} {response.StatusCode}.",
            string.IsNullOrWhiteSpace(detail) ? null : detail,
            response.StatusCode);
    }
}

/// <summary>
/// Exception raised when the Conversations API returns an error response.
/// </summary>
public sealed class ConversationCliRequestException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConversationCliRequestException"/> class.
    /// </summary>
    public ConversationCliRequestException(string message, string? detail, HttpStatusCode statusCode)
        : base(message)
    {
        // Detail is null when the error body was blank and for the empty-payload cases, which pass
        // null directly.
        Detail = detail;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Gets the optional response body associated with the failure.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// Gets the HTTP status code returned by the Conversations API.
    /// </summary>
    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Exception raised when CLI validation fails prior to issuing a request.
/// </summary>
public sealed class ConversationCliValidationException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConversationCliValidationException"/> class.
    /// </summary>
    public ConversationCliValidationException(string message)
        : base(message)
    {
    }
}
