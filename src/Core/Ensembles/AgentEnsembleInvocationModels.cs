using System.Text.Json;
using System.Text.Json.Serialization;
using WelsaTo.Core.Models;

namespace WelsaTo.Core.Ensembles;

/// <summary>
/// Request to run an ensemble. The CLI reads no member of it: every property of the request file
/// is kept in <see cref="Properties"/> and written back unchanged when the request is sent.
/// </summary>
public sealed class AgentEnsembleInvocationRequest
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Properties { get; set; }
}

/// <summary>
/// Outcome of one ensemble run, with one result per stage.
/// </summary>
public sealed class AgentEnsembleInvocationResult
{
    public AgentEnsembleDescriptor Ensemble { get; init; } = new();

    public string CorrelationId { get; init; } = string.Empty;

    public DateTimeOffset StartedAt { get; init; }

    public DateTimeOffset CompletedAt { get; init; }

    public TimeSpan Duration { get; init; }

    public bool Succeeded { get; init; }

    public IReadOnlyList<AgentEnsembleStageResult> StageResults { get; init; } = [];
}

public sealed class AgentEnsembleDescriptor
{
    public string EnsembleId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;
}

public sealed class AgentEnsembleStageResult
{
    public AgentEnsembleStageDescriptor Stage { get; init; } = new();

    public int AttemptCount { get; init; }

    public bool Succeeded { get; init; }

    public TimeSpan Duration { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    public DateTimeOffset CompletedAt { get; init; }

    /// <summary>
    /// The stage's last attempt; null when no attempt produced a result.
    /// </summary>
    public AgentEnsembleAttemptResult? FinalResult { get; init; }
}

public sealed class AgentEnsembleStageDescriptor
{
    public string StageId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;
}

public sealed class AgentEnsembleAttemptResult
{
    public IReadOnlyList<AgentResult> Results { get; init; } = [];
}
