using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WelsaTo.Core.Ensembles;

namespace WelsaTo.Cli.Services;

public sealed class EnsembleInvocationApiClient : IEnsembleInvocationApiClient
{
    private static readonly ProductInfoHeaderValue UserAgent = new("welsato-cli", "0.1.0");

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _httpClient;

    public EnsembleInvocationApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<AgentEnsembleInvocationResult> InvokeAsync(EnsembleInvocationApiContext context, AgentEnsembleInvocationRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        var endpoint = new Uri(context.ApiBaseUri, $"api/workspaces/{context.WorkspaceId:D}/ensembles/invoke");

        // The request holds the request file's properties as extension data, so the body is the
        // file's JSON object as the user wrote it.
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(request)
        };

        message.Headers.UserAgent.Clear();
        message.Headers.UserAgent.Add(UserAgent);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // The header is omitted for a blank token, so the request goes out unauthenticated rather
        // than with an empty Bearer value.
        if (!string.IsNullOrWhiteSpace(context.AccessToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken);
        }

        using var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The error body is kept as detail for the user; a blank body becomes null.
            var detail = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new EnsembleInvocationCliRequestException(
                $"Ensemble invocation failed with {(int)response.StatusCode} {response.StatusCode}.",
                string.IsNullOrWhiteSpace(detail) ? null : detail);
        }

        // A "null" JSON body deserializes to null and is reported as a request failure.
        return await response.Content.ReadFromJsonAsync<AgentEnsembleInvocationResult>(SerializerOptions, ct).ConfigureAwait(false)
               ?? throw new EnsembleInvocationCliRequestException("Ensemble invocation returned an empty payload.");
    }
}

public sealed record EnsembleInvocationApiContext(Guid WorkspaceId, Uri ApiBaseUri, string AccessToken);

public sealed class EnsembleInvocationCliValidationException : Exception
{
    public EnsembleInvocationCliValidationException(string message) : base(message)
    {
    }
}

public sealed class EnsembleInvocationCliRequestException : Exception
{
    public EnsembleInvocationCliRequestException(string message, string? detail = null) : base(message)
    {
        Detail = detail;
    }

    public string? Detail { get; }
}
