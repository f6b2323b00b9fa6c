/*
 * Defines the exceptions used for integration incident failures and an HTTP client that fetches an
 * incident summary as JSON or an export as CSV text from the workspace API. Each public call
 * builds its URI from the shared filter through BuildUri. ApplyHeaders then sets the user agent,
 * accept type and optional bearer token, and the request goes out on the injected HttpClient.
 * EnsureSuccessAsync turns any non-success status into a request exception before the body is
 * read. The validation exception is declared here but thrown by the command handler, not by this
 * client.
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
using Microsoft.AspNetCore.WebUtilities;

namespace WelsaTo.Cli.Services;

// ── Domain exceptions ────────────────────────────────────────────────────────

/// <summary>Base exception for integration incidents CLI domain failures.</summary>
public class IntegrationIncidentsCliException : Exception
{
    public IntegrationIncidentsCliException() { }
    public IntegrationIncidentsCliException(string message) : base(message) { }
    public IntegrationIncidentsCliException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Raised when the API endpoint returns a non-success response.</summary>
public sealed class IntegrationIncidentsCliRequestException : IntegrationIncidentsCliException
{
    /// <summary>
    /// Detail keeps the raw response body next to the status code, while the message may be a
    /// fallback text built when that body is blank.
    /// </summary>
    public IntegrationIncidentsCliRequestException(string message, string detail, HttpStatusCode statusCode)
        : base(message)
    {
        StatusCode = statusCode;
        Detail = detail;
    }

    public HttpStatusCode StatusCode { get; }
    public string Detail { get; }
}

/// <summary>Raised when command arguments fail local validation.</summary>
public sealed class IntegrationIncidentsCliValidationException : IntegrationIncidentsCliException
{
    /// <summary>Creates a new validation exception with the specified message.</summary>
    public IntegrationIncidentsCliValidationException(string message) : base(message) { }
}

// ── API client ───────────────────────────────────────────────────────────────

/// <summary>HTTP client for the workspace-scoped integration incidents API.</summary>
public sealed class IntegrationIncidentsApiClient : IIntegrationIncidentsApiClient
{
    /// <summary>
    /// A single immutable header value is reused on every request this client sends.
    /// </summary>
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");

    private readonly HttpClient _httpClient;

    /// <summary>Creates a new instance with an injected HTTP client.</summary>
    public IntegrationIncidentsApiClient(HttpClient httpClient)
    {
        // The injected client is never disposed here, so its lifetime belongs to whoever supplied
        // it.
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<IntegrationIncidentSummaryCliDto> GetSummaryAsync(
        IntegrationIncidentsApiContext context,
        IntegrationIncidentsFilter filter,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // An empty suffix targets the collection root, api/admin/integration-incidents, with the
        // filter as the query string.
        var uri = BuildUri(context.ApiBaseUri, string.Empty, filter);
        using var message = new HttpRequestMessage(HttpMethod.Get, uri);
        ApplyHeaders(message, context.AccessToken, "application/json");
        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "integration incident summary").ConfigureAwait(false);
        // A JSON body of null deserializes to null, so callers get an empty DTO instead of a null
        // result.
        return await response.Content.ReadFromJsonAsync<IntegrationIncidentSummaryCliDto>(cancellationToken: ct)
               .ConfigureAwait(false) ?? new IntegrationIncidentSummaryCliDto();
    }

    /// <inheritdoc />
    public async Task<IntegrationIncidentExportResult> DownloadExportAsync(
        IntegrationIncidentsApiContext context,
        IntegrationIncidentsFilter filter,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var uri = BuildUri(context.ApiBaseUri, "/export", filter);
        using var message = new HttpRequestMessage(HttpMethod.Get, uri);
        ApplyHeaders(message, context.AccessToken, "text/csv");
        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "integration incident export").ConfigureAwait(false);

        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Prefers the RFC 5987 filename* parameter, then the plain filename, then a name built
        // from the workspace ID in its hyphenated D format.
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                       ?? response.Content.Headers.ContentDisposition?.FileName
                       ?? $"integration-incidents-{context.WorkspaceId:D}.csv";

        // Header-parsed names can keep their surrounding quotes, so "report.csv" becomes
        // report.csv.
        return new IntegrationIncidentExportResult(fileName.Trim('"'), content);
    }

    private static Uri BuildUri(Uri baseUri, string suffix, IntegrationIncidentsFilter filter)
    {
        var query = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["hours"] = filter.Hours.ToString(CultureInfo.InvariantCulture),
        };

        if (filter.Provider.HasValue)
        {
            query["provider"] = filter.Provider.Value.ToString();
        }

        if (!string.IsNullOrWhiteSpace(filter.ProjectKey))
        {
            query["projectKey"] = filter.ProjectKey;
        }

        var resource = $"api/admin/integration-incidents{suffix}";
        // Optional keys are added only when set. With Hours 24, ProjectKey ABC and no provider,
        // this yields api/admin/integration-incidents?hours=24&projectKey=ABC.
        var pathAndQuery = QueryHelpers.AddQueryString(resource, query);
        return new Uri(baseUri, pathAndQuery);
    }

    private static void ApplyHeaders(HttpRequestMessage message, string accessToken, string accept)
    {
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Clear();
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
        // A blank token sends the request with no Authorization header at all rather than an empty
        // bearer value.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string description)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // A failure body with text becomes the exception message as is. With an empty body, a 404
        // on the summary yields The integration incident summary failed with 404 NotFound.
        var detail = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var message = string.IsNullOrWhiteSpace(detail)
            ? $"The {description} failed with {(int)response.StatusCode} {response.StatusCode}."
            : detail;

        throw new IntegrationIncidentsCliRequestException(message, detail, response.StatusCode);
    }
}
