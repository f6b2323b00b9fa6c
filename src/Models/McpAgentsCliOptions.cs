/*
 * Holds options for an MCP agents command, including optional capability and repository type
 * values. All properties are init-only, so values are fixed once built.
 */
namespace WelsaTo.Cli.Models;

public sealed record McpAgentsCliOptions
{
    public McpAgentsCommand Command { get; init; }

    public Guid? WorkspaceId { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    public string? Capability { get; init; }

    public string? RepositoryType { get; init; }

    public string? OutputFormat { get; init; }
}
