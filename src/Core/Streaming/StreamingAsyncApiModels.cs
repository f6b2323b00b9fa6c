using System.Text.Json.Nodes;

namespace WelsaTo.Core.Streaming;

/// <summary>
/// Values that go into the info and servers sections of a generated AsyncAPI document.
/// </summary>
public sealed class StreamingAsyncApiDocumentOptions
{
    public required string AsyncApiVersion { get; init; }
    public required string Title { get; init; }
    public required string Version { get; init; }
    public required string Description { get; init; }
    public required string ServerUrl { get; init; }
    public required string ServerProtocol { get; init; }
    public required string ServerDescription { get; init; }
    public string? TermsOfService { get; init; }
    public AsyncApiContact? Contact { get; init; }
    public AsyncApiLicense? License { get; init; }
    /// <summary>
    /// When set, each message carries its catalog sample payload as an example.
    /// </summary>
    public bool IncludeSamples { get; init; }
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
