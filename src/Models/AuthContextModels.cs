using System.Text.Json.Serialization;

namespace WelsaTo.Cli.Models;

/// <summary>
/// The caller's context as the API reports it for the bearer token.
/// </summary>
public sealed record AuthContextDto
{
    /// <summary>
    /// This record has no JsonPropertyName attributes, so its wire names depend on the serializer
    /// options in use.
    /// </summary>
    public Guid WorkspaceId { get; init; }
    public Guid SubjectId { get; init; }
    /// <summary>
    /// The lists default to empty when the property is absent from the JSON.
    /// </summary>
    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    public string? WorkspaceName { get; init; }
    public string? WorkspaceSlug { get; init; }
}

/// <summary>
/// Attributes fix the output keys regardless of the serializer's naming policy.
/// </summary>
public sealed record AuthCurrentContextSnapshot
{
    [JsonPropertyName("profileName")]
    public string? ProfileName { get; init; }

    [JsonPropertyName("apiBaseUrl")]
    public string? ApiBaseUrl { get; init; }

    [JsonPropertyName("workspaceId")]
    public Guid WorkspaceId { get; init; }

    [JsonPropertyName("subjectId")]
    public Guid SubjectId { get; init; }

    [JsonPropertyName("roles")]
    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("permissions")]
    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();

    [JsonPropertyName("workspaceName")]
    public string? WorkspaceName { get; init; }

    [JsonPropertyName("workspaceSlug")]
    public string? WorkspaceSlug { get; init; }
}

public sealed record AuthProfileSummaryDto
{
    [JsonPropertyName("profileName")]
    public string ProfileName { get; init; } = string.Empty;

    /// <summary>
    /// A string here, so any text reads without error; the other records use Guid.
    /// </summary>
    [JsonPropertyName("workspaceId")]
    public string? WorkspaceId { get; init; }

    [JsonPropertyName("apiBaseUrl")]
    public string? ApiBaseUrl { get; init; }

    [JsonPropertyName("isDefault")]
    public bool IsDefault { get; init; }

    [JsonPropertyName("isActive")]
    public bool IsActive { get; init; }
}
