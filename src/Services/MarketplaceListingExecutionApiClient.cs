/*
 * Sends a PUT with a JSON body to the publisher listing-execution endpoint and maps the JSON reply
 * to a CLI result. UpdateExecutionAsync builds the URI and adds headers through ApplyHeaders.
 * EnsureSuccessAsync turns a non-success status into a
 * MarketplaceListingExecutionCliRequestException. The reply is then deserialized into private
 * records and converted with Map and an implicit operator. The caller supplies the HttpClient, and
 * it is not disposed here.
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
using WelsaTo.Core.Marketplace;

namespace WelsaTo.Cli.Services;

public sealed class MarketplaceListingExecutionApiClient : IMarketplaceListingExecutionApiClient
{
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient httpClient;

    public MarketplaceListingExecutionApiClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<MarketplaceListingExecutionCliDto> UpdateExecutionAsync(
        MarketplaceListingExecutionApiContext context,
        MarketplaceListingExecutionCliRequest payload,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(payload);

        var segment = $"api/publisher/tenants/{context.TenantId:D}/marketplace/listings/{context.ListingId}/execution";
        var requestUri = new Uri(context.ApiBaseUri, segment);

        using var message = new HttpRequestMessage(HttpMethod.Put, requestUri)
        {
            Content = JsonContent.Create(payload),
        };

        ApplyHeaders(message, context.AccessToken);

        // The request and the response are both disposed when the method returns, through their
        // using declarations.
        using var response = await httpClient.SendAsync(message, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "update listing execution", ct).ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Property names match case-insensitively. A JSON null body yields a null DTO, which is
        // handled below using the status code of the otherwise successful response.
        var payloadDto = await JsonSerializer
            .DeserializeAsync<MarketplaceListingDraftDto>(stream, SerializerOptions, ct)
            .ConfigureAwait(false);

        if (payloadDto is null)
        {
            throw new MarketplaceListingExecutionCliRequestException(
                "Marketplace listing execution update returned an empty payload.",
                detail: null,
                statusCode: response.StatusCode);
        }

        return Map(payloadDto);
    }

    private static MarketplaceListingExecutionCliDto Map(MarketplaceListingDraftDto dto)
    {
        // Execution is assigned through the implicit operator on the private execution record, so
        // a reply without an execution object maps to a default MarketplaceAgentExecution.
        return new MarketplaceListingExecutionCliDto
        {
            Id = dto.Id,
            Name = dto.Name,
            Slug = dto.Slug,
            Execution = dto.Execution,
        };
    }

    private static void ApplyHeaders(HttpRequestMessage message, string accessToken)
    {
        // Clearing first leaves exactly one User-Agent product token on this message.
        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // With a blank token, the request is sent with no Authorization header set on the message.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string description, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The response body becomes both the exception message and its Detail. Only when the body
        // is blank is a message generated, for example "The update listing execution failed with
        // 404 NotFound."
        var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        var reason = string.IsNullOrWhiteSpace(detail)
            ? $"The {description} failed with {(int)response.StatusCode} {response.StatusCode}."
            : detail;

        throw new MarketplaceListingExecutionCliRequestException(reason, detail, response.StatusCode);
    }

    private sealed record MarketplaceListingDraftDto(string Id, string Slug, string Name, MarketplaceListingExecutionCliExecutionDto Execution);

    private sealed record MarketplaceListingExecutionCliExecutionDto(bool Containerized, string DefaultRuntime, string SandboxNotes)
    {
        public static implicit operator MarketplaceAgentExecution(MarketplaceListingExecutionCliExecutionDto? dto)
        {
            if (dto is null)
            {
                return new MarketplaceAgentExecution();
            }

            return new MarketplaceAgentExecution
            {
                Containerized = dto.Containerized,
                DefaultRuntime = dto.DefaultRuntime,
                SandboxNotes = dto.SandboxNotes,
            };
        }
    }
}
