namespace WelsaTo.Tasks.ContextSync;

/// <summary>
/// Asks the service to record a heartbeat for a task on behalf of an agent.
/// </summary>
public sealed record TaskContextHeartbeatTriggerRequest(Guid AgentId, Guid WorkspaceId);

/// <summary>
/// The task's context state at the time of a heartbeat, with the updates still pending.
/// </summary>
public sealed class TaskContextHeartbeatSnapshot
{
    public Guid WorkspaceId { get; init; }

    public Guid TaskId { get; init; }

    public DateTimeOffset HeartbeatAt { get; init; }

    public DateTimeOffset? LastAcknowledgedAt { get; init; }

    public IReadOnlyList<TaskContextUpdate> Updates { get; init; } = [];
}

/// <summary>
/// One change to a task's context that the agent has not yet acknowledged.
/// </summary>
public sealed class TaskContextUpdate
{
    public Guid UpdateId { get; init; }

    public string Source { get; init; } = string.Empty;

    public string Summary { get; init; } = string.Empty;

    public DateTimeOffset OccurredAt { get; init; }

    public string? Link { get; init; }

    public TaskContextUpdateDisposition Disposition { get; init; }

    public DateTimeOffset? DispositionAt { get; init; }
}

public enum TaskContextUpdateDisposition
{
    None = 0
}
