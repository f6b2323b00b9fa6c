namespace WelsaTo.Core.StatusQueries;

/// <summary>
/// Body of a status question sent to the workspace's status query endpoint.
/// </summary>
public sealed class StatusQueryRequestDto
{
    public string ActorId { get; init; } = string.Empty;

    public IReadOnlyList<string> ActorRoles { get; init; } = [];

    public string Surface { get; init; } = string.Empty;

    public string? ExplicitIntentId { get; init; }

    public Dictionary<string, string?> Parameters { get; init; } = new();

    public string QueryText { get; init; } = string.Empty;

    public DateTimeOffset Timestamp { get; init; }
}

/// <summary>
/// The service's answer to a status question: the matched intent and the sections to show.
/// </summary>
public sealed class StatusQueryResponseDto
{
    public string IntentId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public double Confidence { get; init; }

    public string? Description { get; init; }

    public IReadOnlyList<StatusQuerySectionDto> Sections { get; init; } = [];

    public IReadOnlyList<string> FollowUpSuggestions { get; init; } = [];
}

/// <summary>
/// One titled block of a status answer, with single values and a list of rows.
/// </summary>
public sealed class StatusQuerySectionDto
{
    public string Title { get; init; } = string.Empty;

    public string? Description { get; init; }

    public IReadOnlyDictionary<string, object?> Scalars { get; init; } = new Dictionary<string, object?>();

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Items { get; init; } = [];
}
