namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents an authenticated request to retrieve agent memory records from an API, including workspace and access
/// token information.
/// </summary>
/// <remarks>
/// This record encapsulates all parameters required to query agent memory records, such as the workspace
/// identifier, base API URI, access token, and optional filters for agent, tag, search term, and result limit.
/// All properties are immutable.
/// </remarks>
/// <param name="WorkspaceId">The unique identifier of the workspace containing the agent memory.</param>
/// <param name="ApiBaseUri">The base URI of the agent memory API endpoint.</param>
/// <param name="AccessToken">The access token used to authenticate API requests.</param>
/// <param name="AgentId">An optional agent identifier to filter results by a specific agent. If null, results are not filtered by agent.</param>
/// <param name="Tag">An optional tag to filter agent memory records. If null, applies no tag filter.</param>
/// <param name="Search">An optional search term to filter agent memory records. If null, applies no filter.</param>
/// <param name="Limit">An optional maximum number of records to retrieve.</param>
public sealed record AgentMemoryRecordsApiRequest(
	Guid WorkspaceId,
	Uri ApiBaseUri,
	string AccessToken,
	string? AgentId,
	string? Tag,
	string? Search,
	int? Limit);

/// <summary>
/// Represents a stored memory entry for an agent, including metadata and contextual information.
/// </summary>
/// <param name="MemoryId">The unique identifier for the memory record.</param>
/// <param name="AgentId">The unique identifier of the agent associated with the memory record.</param>
/// <param name="Domain">An optional domain or category for the memory record.</param>
/// <param name="Content">The full content of the memory record.</param>
/// <param name="Summary">An optional summary of the memory record's content.</param>
/// <param name="Tags">A list of tags associated with the memory record for categorization or search purposes.</param>
/// <param name="Confidence">An optional confidence score indicating the reliability of the memory record.</param>
/// <param name="SourceTaskId">The unique identifier of the task from which the memory record originated, if applicable.</param>
/// <param name="SourceReviewId">The unique identifier of the review that generated this memory record, if applicable.</param>
/// <param name="SourceType">An optional string indicating the type or origin of the memory record.</param>
/// <param name="CreatedUtc">The UTC timestamp when the memory record was created.</param>
/// <param name="CreatedBy">An optional identifier for the entity that created the memory record.</param>
/// <param name="CreatedByDisplayName">An optional display name for the creator of the memory record.</param>
/// <param name="UpdatedUtc">The UTC timestamp when the memory record was last updated.</param>
/// <param name="ExpiresUtc">An optional UTC timestamp indicating when the memory record expires.</param>
/// <param name="LastAccessedUtc">An optional UTC timestamp indicating when the memory record was last accessed.</param>
public sealed record AgentMemoryRecordDto(
	Guid MemoryId,
	string AgentId,
	string? Domain,
	string Content,
	string? Summary,
	IReadOnlyList<string>? Tags,
	double? Confidence,
	Guid? SourceTaskId,
	Guid? SourceReviewId,
	string? SourceType,
	DateTime CreatedUtc,
	string? CreatedBy,
	string? CreatedByDisplayName,
	DateTime UpdatedUtc,
	DateTime? ExpiresUtc,
	DateTime? LastAccessedUtc);
