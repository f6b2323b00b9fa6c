/*
 * Defines the feedback command's data. FeedbackCliOptions holds raw, all-optional values from the
 * command line. FeedbackApiRequest groups what a submission call needs: a base URI, a workspace,
 * an access token and the payload, each under a camelCase JSON name for both serializers.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Every property is nullable, so an option the user did not give stays null.
/// </summary>
public sealed record FeedbackCliOptions
{
    public Guid? WorkspaceId { get; init; }

    public Guid? TaskId { get; init; }

    public string? AgentName { get; init; }

    public string? ExecutionType { get; init; }

    public bool? IsHelpful { get; init; }

    public string? Comment { get; init; }

    public string? SuggestedAgent { get; init; }

    public string? Category { get; init; }

    public string? PromptId { get; init; }

    public string? PromptVersion { get; init; }

    public string? Feature { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }
}

/// <summary>
/// In this request the access token is a plain property, so it is serialized along with the
/// payload.
/// </summary>
public sealed record FeedbackApiRequest(
    [property: JsonPropertyName("apiBaseUri")]
    [property: JsonProperty("apiBaseUri")]
    Uri ApiBaseUri,
    [property: JsonPropertyName("workspaceId")]
    [property: JsonProperty("workspaceId")]
    Guid WorkspaceId,
    [property: JsonPropertyName("accessToken")]
    [property: JsonProperty("accessToken")]
    string AccessToken,
    [property: JsonPropertyName("payload")]
    [property: JsonProperty("payload")]
    FeedbackSubmissionDto Payload);
