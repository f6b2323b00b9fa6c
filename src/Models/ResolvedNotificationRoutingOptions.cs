/*
 * Immutable record of settings for a notification routing command; every member except AccessToken
 * and FilePath must be set at creation.
 */
namespace WelsaTo.Cli.Models;

public sealed record ResolvedNotificationRoutingOptions
{
    public required NotificationRoutingCommand Command { get; init; }
    public required Guid WorkspaceId { get; init; }
    public required Uri ApiBaseUri { get; init; }
    /// <summary>
    /// Optional here and may be null.
    /// </summary>
    public string? AccessToken { get; init; }
    public required NotificationRoutingOutputFormat OutputFormat { get; init; }
    public string? FilePath { get; init; }
}
