/*
 * Immutable record of settings for an MCP agents command, where ApiBaseUri and AccessToken must be
 * supplied at creation.
 */
namespace WelsaTo.Cli.Models;

public sealed record ResolvedMcpAgentsOptions
{
    public McpAgentsCommand Command { get; init; }
    /// <summary>
    /// Not required, so it is Guid.Empty when omitted.
    /// </summary>
    public Guid WorkspaceId { get; init; }
    public required Uri ApiBaseUri { get; init; }
    public required string AccessToken { get; init; }
    public string? Capability { get; init; }
    public string? RepositoryType { get; init; }
    public McpAgentsOutputFormat OutputFormat { get; init; }
}
