/*
 * Holds the heartbeat command's options as parsed. Every property is nullable, so an argument that
 * was not supplied stays null.
 */
namespace WelsaTo.Cli.Models;

public sealed record TaskHeartbeatCliOptions
{
    public Guid? WorkspaceId { get; init; }

    public Guid? TaskId { get; init; }

    public Guid? AgentId { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    public string? OutputFormat { get; init; }
}
