using WelsaTo.Core.Enums;

namespace WelsaTo.Core.Models;

/// <summary>
/// Outcome of one agent's run within an ensemble stage.
/// </summary>
public sealed class AgentResult
{
    public string? AgentName { get; init; }

    public AgentResultStatus Status { get; init; }

    public string? ErrorMessage { get; init; }
}
