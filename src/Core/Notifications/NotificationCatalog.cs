namespace WelsaTo.Core.Notifications;

public interface INotificationCatalog
{
    IReadOnlyCollection<NotificationEventDefinition> GetAll();
}

/// <summary>
/// The fixed, local list of events that routing rules can name; it is never fetched. Ids must stay
/// unique ignoring case, because the routing table looks rules up by Id with OrdinalIgnoreCase.
/// </summary>
public sealed class NotificationCatalog : INotificationCatalog
{
    private static readonly NotificationEventDefinition[] Events =
    [
        new(
            "task.completed",
            "Task Completed",
            "An agent finished a task successfully.",
            NotificationSeverity.Info,
            [NotificationPlatform.Slack],
            false),
        new(
            "task.failed",
            "Task Failed",
            "An agent task ended with an error.",
            NotificationSeverity.Warning,
            [NotificationPlatform.Slack, NotificationPlatform.Email],
            true),
        new(
            "approval.requested",
            "Approval Requested",
            "A change is waiting for approval by a reviewer.",
            NotificationSeverity.Warning,
            [NotificationPlatform.Email, NotificationPlatform.Teams],
            true),
        new(
            "incident.opened",
            "Incident Opened",
            "An integration incident was raised for the workspace.",
            NotificationSeverity.Critical,
            [NotificationPlatform.Slack, NotificationPlatform.Teams, NotificationPlatform.Webhook],
            true),
    ];

    public IReadOnlyCollection<NotificationEventDefinition> GetAll() => Events;
}
