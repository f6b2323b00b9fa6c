/*
 * Holds resolved settings for an agent performance query: the command, workspace, API endpoint and
 * token, output format, and optional agent and task-type filters, with a local endpoint and table
 * output as defaults.
 */
namespace WelsaTo.Cli.Models;

public sealed record ResolvedAgentPerformanceOptions
{
    public required AgentPerformanceCommand Command { get; init; }

    public required Guid WorkspaceId { get; init; }

    public Uri ApiBaseUri { get; init; } = new("https://localhost:5001");

    public string AccessToken { get; init; } = string.Empty;

    public AgentPerformanceOutputFormat OutputFormat { get; init; } = AgentPerformanceOutputFormat.Table;

    public string? AgentFilter { get; init; }

    public string? TaskTypeFilter { get; init; }
}
