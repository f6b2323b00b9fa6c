namespace WelsaTo.Tasks.Clarifier;

/// <summary>
/// Lifecycle state of a clarifier request. Travels as its integer value, so members keep their
/// order: a request starts awaiting a response and ends in one of the resolved states.
/// </summary>
public enum AgentClarifierStatus
{
    AwaitingResponse = 0,
    Responded = 1,
    Completed = 2,
    Escalated = 3,
    Cancelled = 4,
}

/// <summary>
/// Kind of a transcript turn: the prompt that opened the clarifier, a response to it, the
/// follow-up message sent on resolution, or the resolution itself.
/// </summary>
public enum ClarifierTurnType
{
    Prompt = 0,
    Response = 1,
    FollowUp = 2,
    Resolution = 3,
}

/// <summary>
/// How a clarifier was resolved; the order follows the usage text, so the wire values are
/// 0 (completed), 1 (escalated) and 2 (cancelled).
/// </summary>
public enum ClarifierResolutionOutcome
{
    Completed = 0,
    Escalated = 1,
    Cancelled = 2,
}
