/*
 * Result record for a notification routing command, plus a positional record pairing event
 * definitions with a routing rule set; only the exit code must be set.
 */
using WelsaTo.Core.Notifications;

namespace WelsaTo.Cli.Models;

public sealed record NotificationRoutingCliResult
{
    public required int ExitCode { get; init; }

    public NotificationRoutingConfiguration? Configuration { get; init; }

    public ResolvedNotificationRoutingOptions? ResolvedOptions { get; init; }

    public string? Message { get; init; }

    public string? ErrorMessage { get; init; }

    public string? ErrorDetail { get; init; }
}

public sealed record NotificationRoutingConfiguration(
    IReadOnlyCollection<NotificationEventDefinition> Events,
    NotificationRoutingRuleSet RuleSet);
