/*
 * Init-only record naming the workspace, task and agent for a heartbeat, plus the API endpoint,
 * token and output format; unset IDs stay Guid.Empty.
 */
using System;

namespace WelsaTo.Cli.Models;

public sealed record ResolvedTaskHeartbeatOptions
{
    public Guid WorkspaceId { get; init; }

    public Guid TaskId { get; init; }

    public Guid AgentId { get; init; }

    public Uri ApiBaseUri { get; init; } = new Uri("https://localhost:5001");

    public string? AccessToken { get; init; } = string.Empty;

    public TaskHeartbeatOutputFormat OutputFormat { get; init; }
}
