using System.Text.Json.Nodes;

namespace WelsaTo.Core.Streaming;

/// <summary>
/// Values that go into the info and servers sections of a generated AsyncAPI document.
/// </summary>
public sealed class StreamingAsyncApiDocumentOptions
{
    public string AsyncApiVersion { get; init; } = "2.6.0";
    public string Title { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string ServerUrl { get; init; } = string.Empty;
    public string ServerProtocol { get; init; } = string.Empty;
    public string ServerDescription { get; init; } = string.Empty;
    public string? TermsOfService { get; init; }
    public AsyncApiContact? Contact { get; init; }
    public AsyncApiLicense? License { get; init; }
    /// <summary>
    /// When set, each message carries its catalog sample payload as an example.
    /// </summary>
    public bool IncludeSamples { get; init; } = true;
}

public sealed record AsyncApiContact(string? Name, string? Email, string? Url);

public sealed record AsyncApiLicense(string Name, string? Url);

/// <summary>
/// One streaming event: its message name, the channel it is published on, a JSON Schema of its
/// payload and an optional sample payload.
/// </summary>
public sealed record StreamingEventDefinition(
    string Name,
    string Channel,
    string Summary,
    JsonObject PayloadSchema,
    JsonObject? Sample);

/// <summary>
/// The streaming events that the platform publishes.
/// </summary>
public interface IStreamingEventCatalog
{
    IReadOnlyList<StreamingEventDefinition> GetAll();
}
