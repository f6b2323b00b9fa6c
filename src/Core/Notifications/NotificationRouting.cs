using System.Text.Json.Serialization;

namespace WelsaTo.Core.Notifications;

/// <summary>
/// A workspace's routing rules as read from and written to the admin API. Deserialized JSON may
/// leave any list null; EnsureDefaults repairs that before the rule set is used.
/// </summary>
public sealed class NotificationRoutingRuleSet
{
    /// <summary>
    /// A new empty rule set on every call, because callers mutate what they get back.
    /// </summary>
    public static NotificationRoutingRuleSet Empty => new();

    [JsonPropertyName("rules")]
    public List<NotificationRoutingRule> Rules { get; set; } = new();

    /// <summary>
    /// Replaces null lists with empty ones, drops null rules and routes, and turns a null EventId
    /// into an empty string, so readers need no null checks.
    /// </summary>
    public void EnsureDefaults()
    {
        Rules = (Rules ?? new()).Where(rule => rule is not null).ToList();

        foreach (var rule in Rules)
        {
            rule.EventId ??= string.Empty;
            rule.IncidentRoutingTiers ??= new();
            rule.Routes = (rule.Routes ?? new()).Where(route => route is not null).ToList();

            foreach (var route in rule.Routes)
            {
                route.Recipients ??= new();
            }
        }
    }
}

public sealed class NotificationRoutingRule
{
    [JsonPropertyName("eventId")]
    public string EventId { get; set; } = string.Empty;

    /// <summary>
    /// A suppressed event is not delivered anywhere, whatever routes the rule carries.
    /// </summary>
    [JsonPropertyName("suppress")]
    public bool Suppress { get; set; }

    [JsonPropertyName("incidentRoutingTiers")]
    public List<string> IncidentRoutingTiers { get; set; } = new();

    /// <summary>
    /// No routes means the catalog's default channels apply.
    /// </summary>
    [JsonPropertyName("routes")]
    public List<NotificationRoute> Routes { get; set; } = new();
}

public sealed class NotificationRoute
{
    [JsonPropertyName("platform")]
    public NotificationPlatform Platform { get; set; }

    /// <summary>
    /// No recipients means the platform's workspace defaults.
    /// </summary>
    [JsonPropertyName("recipients")]
    public List<string?> Recipients { get; set; } = new();

    [JsonPropertyName("templateId")]
    public string? TemplateId { get; set; }
}

/// <summary>
/// Written as its name so an exported rule set can be applied again; integers are still read.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NotificationPlatform
{
    Email,
    Slack,
    Teams,
    Webhook
}

public enum NotificationSeverity
{
    Info,
    Warning,
    Critical
}

public sealed record NotificationEventDefinition(
    string Id,
    string DisplayName,
    string? Description,
    NotificationSeverity Severity,
    IReadOnlyList<NotificationPlatform> DefaultChannels,
    bool HasActions);
