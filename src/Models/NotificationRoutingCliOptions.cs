/*
 * Init-only settings for a notification routing command: the command, target workspace, API
 * endpoint, token, output format and file path.
 */
namespace WelsaTo.Cli.Models;

public sealed record NotificationRoutingCliOptions
{
    public NotificationRoutingCommand Command { get; init; }

    public Guid? WorkspaceId { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    public string? OutputFormat { get; init; }

    public string? FilePath { get; init; }
}
