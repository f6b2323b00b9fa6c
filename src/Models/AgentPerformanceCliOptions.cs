/*
 * Holds parsed command-line settings as an immutable record with init-only properties; every
 * setting except Command is nullable, so an option left unset stays null.
 */
using System;

namespace WelsaTo.Cli.Models;

public sealed record AgentPerformanceCliOptions
{
    public AgentPerformanceCommand Command { get; init; }
    public Guid? WorkspaceId { get; init; }
    public string? ApiBaseUrl { get; init; }
    public string? AccessToken { get; init; }
    public AgentPerformanceOutputFormat? OutputFormat { get; init; }
    public string? AgentFilter { get; init; }
    public string? TaskTypeFilter { get; init; }
}
