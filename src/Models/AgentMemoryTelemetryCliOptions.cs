/*
 * Immutable set of command options where every setting except Command is nullable, so values left
 * unset stay distinct from supplied ones.
 */
namespace WelsaTo.Cli.Models;

public sealed record AgentMemoryTelemetryCliOptions
{
    /// <summary>
    /// Not nullable, so an omitted command takes the enum's default value.
    /// </summary>
    public AgentMemoryTelemetryCommand Command { get; init; }

    public Guid? WorkspaceId { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    public string? AgentId { get; init; }

    public string? Tag { get; init; }

    public string? Search { get; init; }

    public int? Limit { get; init; }

    public AgentMemoryTelemetryOutputFormat? OutputFormat { get; init; }
}
