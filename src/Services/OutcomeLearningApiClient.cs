/*
 * Calls the outcome-learning proposal HTTP API for the command-line tool: it lists proposals for a
 * workspace and moves a single proposal to approved, rejected or expired. Each call builds a
 * relative URI carrying the workspaceId query value, stamps the same headers through ApplyHeaders,
 * sends through the injected HttpClient, and routes non-success responses through
 * EnsureSuccessAsync before reading the body. JSON is read into private wire records, and Map
 * turns each record into the CLI DTO that callers see.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class OutcomeLearningApiClient : IOutcomeLearningApiClient
{
    /// <summary>
    /// Shared by every request; ApplyHeaders clears the request's User-Agent before adding this
    /// value.
    /// </summary>
    private static readonly System.Net.Http.Headers.ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON properties bind to the PascalCase record
    /// parameters below.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Supplied by the caller; this class stores it and never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;

    public OutcomeLearningApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<IReadOnlyList<OutcomeLearningProposalCliDto>> ListAsync(
        OutcomeLearningApiContext context,
        string? status,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The "D" format writes the hyphenated form, so each request sends the workspace as
        // workspaceId=xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
        var query = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["workspaceId"] = context.WorkspaceId.ToString("D")
        };

        // A null or blank status leaves the filter out entirely; otherwise surrounding spaces are
        // dropped, so " pending " is sent as status=pending.
        if (!string.IsNullOrWhiteSpace(status))
        {
            query["status"] = status.Trim();
        }

        // AddQueryString URL-encodes each value and joins them with "?" and "&", giving for
        // example api/outcome-learning/proposals?workspaceId=...&status=pending.
        var pathAndQuery = QueryHelpers.AddQueryString("api/outcome-learning/proposals", query);
        // The path is relative, so it is appended to a base path that ends in "/".
        var requestUri = new Uri(context.ApiBaseUri, pathAndQuery);

        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        ApplyHeaders(request, context.AccessToken);

        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "list outcome learning proposals", ct).ConfigureAwait(false);

        // A declared zero-length body is treated as an empty list, because deserializing an empty
        // stream would throw; a missing Content-Length still goes to the deserializer.
        if (response.Content.Headers.ContentLength == 0)
        {
            return Array.Empty<OutcomeLearningProposalCliDto>();
        }

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var envelope = await JsonSerializer
            .DeserializeAsync<OutcomeLearningProposalListEnvelope>(stream, SerializerOptions, ct)
            .ConfigureAwait(false);

        // The envelope is null when the body is the JSON literal null, and Proposals is null when
        // the property is absent; both give an empty result.
        if (envelope?.Proposals is null || envelope.Proposals.Count == 0)
        {
            return Array.Empty<OutcomeLearningProposalCliDto>();
        }

        return envelope.Proposals.Select(Map).ToArray();
    }

    /// <summary>
    /// Approve, reject and expire differ only in the action word that SendTransitionAsync puts into
    /// the path and the error text.
    /// </summary>
    public Task<OutcomeLearningProposalCliDto> ApproveAsync(
        OutcomeLearningApiContext context,
        Guid proposalId,
        OutcomeLearningProposalDecisionPayload payload,
        CancellationToken ct)
        => SendTransitionAsync(context, proposalId, "approve", payload, ct);

    public Task<OutcomeLearningProposalCliDto> RejectAsync(
        OutcomeLearningApiContext context,
        Guid proposalId,
        OutcomeLearningProposalDecisionPayload payload,
        CancellationToken ct)
        => SendTransitionAsync(context, proposalId, "reject", payload, ct);

    public Task<OutcomeLearningProposalCliDto> ExpireAsync(
        OutcomeLearningApiContext context,
        Guid proposalId,
        OutcomeLearningProposalDecisionPayload payload,
        CancellationToken ct)
        => SendTransitionAsync(context, proposalId, "expire", payload, ct);

    private async Task<OutcomeLearningProposalCliDto> SendTransitionAsync(
        OutcomeLearningApiContext context,
        Guid proposalId,
        string action,
        OutcomeLearningProposalDecisionPayload payload,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(payload);

        var query = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["workspaceId"] = context.WorkspaceId.ToString("D")
        };

        // For the approve action this yields
        // api/outcome-learning/proposals/{proposalId}/approve?workspaceId=..., with both GUIDs in
        // hyphenated form.
        var pathAndQuery = QueryHelpers.AddQueryString($"api/outcome-learning/proposals/{proposalId:D}/{action}", query);
        var requestUri = new Uri(context.ApiBaseUri, pathAndQuery);

        // JsonContent.Create with no options serializes with web defaults, so the payload is sent
        // with camelCase property names.
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri)
        {
            Content = JsonContent.Create(payload)
        };

        ApplyHeaders(request, context.AccessToken);

        using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, $"{action} outcome learning proposal", ct).ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var dto = await JsonSerializer
            .DeserializeAsync<OutcomeLearningProposalResponse>(stream, SerializerOptions, ct)
            .ConfigureAwait(false);

        // A success whose body is the literal null is still reported as a request failure, and it
        // carries the response's own success status code.
        if (dto is null)
        {
            throw new OutcomeLearningCliRequestException("Outcome learning request returned an empty payload.", null, response.StatusCode);
        }

        return Map(dto);
    }

    /// <summary>
    /// These private records mirror the server's JSON and are never exposed; Map copies them into
    /// the public DTO.
    /// </summary>
    private sealed record OutcomeLearningProposalListEnvelope(
        IReadOnlyList<OutcomeLearningProposalResponse> Proposals);

    private sealed record OutcomeLearningProposalResponse(
        Guid ProposalId,
        Guid WorkspaceId,
        string AgentId,
        string DecisionKey,
        string Action,
        string Summary,
        string? Rationale,
        decimal Confidence,
        decimal ScoreDelta,
        IReadOnlyList<Guid>? SupportingSignals,
        IReadOnlyDictionary<string, string>? Metadata,
        DateTimeOffset GeneratedAt,
        string Status,
        DateTimeOffset StatusUpdatedAt,
        Guid? StatusUpdatedByUserId,
        string? StatusReason,
        DateTimeOffset? ExpiresAt);

    /// <summary>
    /// Null SupportingSignals and Metadata become empty collections, so callers can enumerate them
    /// without null checks.
    /// </summary>
    private static OutcomeLearningProposalCliDto Map(OutcomeLearningProposalResponse dto)
        => new(
            dto.ProposalId,
            dto.WorkspaceId,
            dto.AgentId,
            dto.DecisionKey,
            dto.Action,
            dto.Summary,
            dto.Rationale,
            dto.Confidence,
            dto.ScoreDelta,
            dto.SupportingSignals ?? Array.Empty<Guid>(),
            dto.Metadata ?? new Dictionary<string, string>(),
            dto.GeneratedAt,
            dto.Status,
            dto.StatusUpdatedAt,
            dto.StatusUpdatedByUserId,
            dto.StatusReason,
            dto.ExpiresAt);

    private static void ApplyHeaders(HttpRequestMessage message, string accessToken)
    {
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        // When the token is null or blank, no Authorization header is sent, and the request goes
        // out anonymously.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    /// <summary>
    /// The body is read only on failure; its text becomes the exception message verbatim, and a
    /// blank body produces, for example, "The list outcome learning proposals failed with 404
    /// NotFound." The raw content is always kept as Detail.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string description, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var message = string.IsNullOrWhiteSpace(content)
            ? $"The {description} failed with {(int)response.StatusCode} {response.StatusCode}."
            : content;

        throw new OutcomeLearningCliRequestException(message, content, response.StatusCode);
    }
}
