namespace WelsaTo.Core.Enums;

/// <summary>
/// How a task was executed, as given with feedback.
/// </summary>
public enum ExecutionType
{
    Unknown = 0
}

/// <summary>
/// Where a piece of agent feedback came from.
/// </summary>
public enum AgentFeedbackSource
{
    Cli = 0
}

/// <summary>
/// Outcome of one agent's run.
/// </summary>
public enum AgentResultStatus
{
    Success = 0
}
