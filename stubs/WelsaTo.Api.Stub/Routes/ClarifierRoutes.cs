// Stand-in for the WelsaTo API server: task clarifiers and outcome-learning proposals.
using System.Text.Json;
using WelsaTo.Cli.Models;
using WelsaTo.Tasks.Clarifier;

namespace WelsaTo.Api.Stub;

public sealed record SeedClarifierTask(Guid Id, Guid WorkspaceId);

/// <summary>An outcome-learning proposal in the API's wire shape (the program's own reply type is private).</summary>
public sealed record OutcomeProposal(
    Guid ProposalId,
    Guid WorkspaceId,
    string AgentId,
    string DecisionKey,
    string Action,
    string Summary,
    string? Rationale,
    decimal Confidence,
    decimal ScoreDelta,
    List<Guid>? SupportingSignals,
    Dictionary<string, string>? Metadata,
    DateTimeOffset GeneratedAt,
    string Status,
    DateTimeOffset StatusUpdatedAt,
    Guid? StatusUpdatedByUserId,
    string? StatusReason,
    DateTimeOffset? ExpiresAt);

public static class ClarifierRoutes
{
    private static readonly string[] ProposalStatuses = ["pending", "approved", "rejected", "expired", "superseded"];

    private static readonly Dictionary<string, string> ProposalActions = new()
    {
        ["approve"] = "approved",
        ["reject"] = "rejected",
        ["expire"] = "expired"
    };

    public static void MapClarifierRoutes(this WebApplication app, StubState state)
    {
        var tasks = state.Section<List<SeedClarifierTask>>("clarifierTasks") ?? [];
        var proposals = state.Section<List<OutcomeProposal>>("outcomeProposals") ?? [];
        var clarifiers = new Dictionary<Guid, ClarifierStateDto>();

        // The task must be one of the caller's workspace; other workspaces' tasks are not found.
        SeedClarifierTask? FindTask(Guid taskId, HttpContext http) =>
            tasks.FirstOrDefault(t => t.Id == taskId && t.WorkspaceId == http.Caller().WorkspaceId);

        // Responses and resolutions need the task's clarifier, still open.
        IResult? OpenClarifier(Guid taskId, HttpContext http, out ClarifierStateDto clarifier)
        {
            if (FindTask(taskId, http) is null || !clarifiers.TryGetValue(taskId, out clarifier!))
            {
                clarifier = null!;
                return Results.NotFound($"No clarifier exists for task {taskId:D}.");
            }

            return clarifier.Resolution is null
                ? null
                : Results.Conflict($"Clarifier {clarifier.ClarifierId:D} is already resolved ({clarifier.Resolution.Outcome}).");
        }

        IResult Snapshot(ClarifierStateDto clarifier) =>
            Results.Text(JsonSerializer.Serialize(clarifier, StubState.Json), "application/json");

        app.MapGet("/api/tasks/{taskId:guid}/clarifier", (Guid taskId, HttpContext http) =>
        {
            lock (state.Sync)
            {
                return FindTask(taskId, http) is not null && clarifiers.TryGetValue(taskId, out var clarifier)
                    ? Snapshot(clarifier)
                    : Results.NotFound($"No clarifier exists for task {taskId:D}.");
            }
        });

        app.MapPost("/api/tasks/{taskId:guid}/clarifier", (Guid taskId, ClarifierStartPayload payload, HttpContext http) =>
        {
            if (new[] { payload.Summary, payload.Prompt, payload.Channel, payload.TriggerReason }.Any(string.IsNullOrWhiteSpace))
            {
                return Results.BadRequest("summary, prompt, channel and triggerReason are required.");
            }

            lock (state.Sync)
            {
                var task = FindTask(taskId, http);
                if (task is null)
                {
                    return Results.NotFound($"Task {taskId:D} was not found.");
                }

                if (clarifiers.TryGetValue(taskId, out var open) && open.Resolution is null)
                {
                    return Results.Conflict($"Task {taskId:D} already has an open clarifier ({open.ClarifierId:D}).");
                }

                var now = DateTimeOffset.UtcNow;
                var actor = payload.RequestedBy ?? http.Caller().SubjectId.ToString("D");
                var clarifier = new ClarifierStateDto
                {
                    ClarifierId = Guid.NewGuid(),
                    WorkspaceId = task.WorkspaceId,
                    TaskId = taskId,
                    TaskExecutionId = payload.TaskExecutionId,
                    Status = AgentClarifierStatus.AwaitingResponse,
                    TriggerReason = payload.TriggerReason,
                    ExternalReference = payload.ExternalReference,
                    ExternalUrl = payload.ExternalUrl,
                    Recipient = payload.Recipient,
                    RequestedBy = actor,
                    RequestedByDisplayName = payload.RequestedByDisplayName,
                    PromptSummary = payload.Summary,
                    PromptBody = payload.Prompt,
                    Channel = payload.Channel,
                    PromptMetadata = Copy(payload.PromptMetadata),
                    Evidence = Copy(payload.Evidence),
                    Questions = (payload.Questions ?? []).Where(q => !string.IsNullOrWhiteSpace(q)).Select(q => q.Trim()).ToList(),
                    CreatedAt = now,
                    UpdatedAt = now,
                    ResponseTimeoutAt = now.AddHours(24),
                    LastAgentActionAt = now,
                    Transcript =
                    [
                        new ClarifierTurnDto
                        {
                            Type = ClarifierTurnType.Prompt,
                            Actor = actor,
                            ActorDisplayName = payload.RequestedByDisplayName,
                            Channel = payload.Channel,
                            Message = payload.Prompt,
                            OccurredAt = now,
                            Metadata = Copy(payload.PromptMetadata)
                        }
                    ]
                };
                clarifiers[taskId] = clarifier;
                return Snapshot(clarifier);
            }
        });

        app.MapPost("/api/tasks/{taskId:guid}/clarifier/responses", (Guid taskId, ClarifierResponsePayload payload, HttpContext http) =>
        {
            if (string.IsNullOrWhiteSpace(payload.Message))
            {
                return Results.BadRequest("message is required.");
            }

            lock (state.Sync)
            {
                if (OpenClarifier(taskId, http, out var clarifier) is { } refused)
                {
                    return refused;
                }

                var now = DateTimeOffset.UtcNow;
                clarifier.Transcript.Add(new ClarifierTurnDto
                {
                    Type = ClarifierTurnType.Response,
                    Actor = payload.Responder ?? payload.ResponderEmail ?? http.Caller().SubjectId.ToString("D"),
                    ActorDisplayName = payload.ResponderDisplayName,
                    Channel = payload.Channel ?? clarifier.Channel,
                    Message = payload.Message,
                    OccurredAt = payload.ReceivedAt ?? now,
                    Metadata = Copy(payload.Metadata)
                });
                clarifier.Status = AgentClarifierStatus.Responded;
                clarifier.LastResponseAt = payload.ReceivedAt ?? now;
                clarifier.UpdatedAt = now;
                return Snapshot(clarifier);
            }
        });

        app.MapPost("/api/tasks/{taskId:guid}/clarifier/resolve", (Guid taskId, ClarifierResolutionPayload payload, HttpContext http) =>
        {
            if (!Enum.IsDefined(payload.Outcome))
            {
                return Results.BadRequest($"Outcome {(int)payload.Outcome} is not supported.");
            }

            lock (state.Sync)
            {
                if (OpenClarifier(taskId, http, out var clarifier) is { } refused)
                {
                    return refused;
                }

                var now = DateTimeOffset.UtcNow;
                var occurredAt = payload.OccurredAt ?? now;
                var actor = payload.Actor ?? payload.ActorEmail ?? http.Caller().SubjectId.ToString("D");
                clarifier.Resolution = new ClarifierResolutionDto
                {
                    Outcome = payload.Outcome,
                    Notes = payload.Notes,
                    Actor = actor,
                    ActorDisplayName = payload.ActorDisplayName,
                    ActorEmail = payload.ActorEmail,
                    OccurredAt = occurredAt,
                    FollowUpMessage = payload.FollowUpMessage,
                    FollowUpChannel = payload.FollowUpMessage is null ? null : payload.FollowUpChannel ?? clarifier.Channel,
                    Metadata = new Dictionary<string, string?>(payload.Metadata ?? [])
                };
                clarifier.Transcript.Add(new ClarifierTurnDto
                {
                    Type = ClarifierTurnType.Resolution,
                    Actor = actor,
                    ActorDisplayName = payload.ActorDisplayName,
                    Channel = clarifier.Channel,
                    Message = payload.Notes ?? payload.Outcome.ToString(),
                    OccurredAt = occurredAt,
                    Metadata = Copy(payload.Metadata)
                });
                if (payload.FollowUpMessage is not null)
                {
                    clarifier.Transcript.Add(new ClarifierTurnDto
                    {
                        Type = ClarifierTurnType.FollowUp,
                        Actor = actor,
                        ActorDisplayName = payload.ActorDisplayName,
                        Channel = clarifier.Resolution.FollowUpChannel!,
                        Message = payload.FollowUpMessage,
                        OccurredAt = occurredAt
                    });
                }

                clarifier.Status = payload.Outcome switch
                {
                    ClarifierResolutionOutcome.Completed => AgentClarifierStatus.Completed,
                    ClarifierResolutionOutcome.Escalated => AgentClarifierStatus.Escalated,
                    _ => AgentClarifierStatus.Cancelled
                };
                clarifier.ResolvedAt = occurredAt;
                clarifier.LastAgentActionAt = now;
                clarifier.UpdatedAt = now;
                return Snapshot(clarifier);
            }
        });

        app.MapGet("/api/outcome-learning/proposals", (Guid? workspaceId, string? status, HttpContext http) =>
        {
            if (workspaceId is null)
            {
                return Results.BadRequest("workspaceId is required.");
            }

            if (state.FindWorkspace(workspaceId.Value) is null)
            {
                return Results.NotFound($"Workspace {workspaceId:D} was not found.");
            }

            if (workspaceId != http.Caller().WorkspaceId)
            {
                return Results.Json($"The token does not grant access to workspace {workspaceId:D}.", statusCode: StatusCodes.Status403Forbidden);
            }

            if (status is not null && !ProposalStatuses.Contains(status, StringComparer.OrdinalIgnoreCase))
            {
                return Results.BadRequest($"Status '{status}' is not supported.");
            }

            lock (state.Sync)
            {
                var matches = proposals
                    .Where(p => p.WorkspaceId == workspaceId && (status is null || string.Equals(p.Status, status, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(p => p.GeneratedAt)
                    .ToList();
                return Results.Ok(new { proposals = matches });
            }
        });

        app.MapPost("/api/outcome-learning/proposals/{proposalId:guid}/{action}", (Guid proposalId, string action, Guid? workspaceId, OutcomeLearningProposalDecisionPayload payload, HttpContext http) =>
        {
            if (!ProposalActions.TryGetValue(action, out var newStatus))
            {
                return Results.NotFound($"Unknown proposal action '{action}'.");
            }

            if (workspaceId is null)
            {
                return Results.BadRequest("workspaceId is required.");
            }

            if (workspaceId != http.Caller().WorkspaceId)
            {
                return Results.Json($"The token does not grant access to workspace {workspaceId:D}.", statusCode: StatusCodes.Status403Forbidden);
            }

            lock (state.Sync)
            {
                var index = proposals.FindIndex(p => p.ProposalId == proposalId && p.WorkspaceId == workspaceId);
                if (index < 0)
                {
                    return Results.NotFound($"Proposal {proposalId:D} was not found in workspace {workspaceId:D}.");
                }

                var proposal = proposals[index];
                if (!string.Equals(proposal.Status, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Conflict($"Proposal {proposalId:D} is {proposal.Status}; only pending proposals can be changed.");
                }

                proposal = proposal with
                {
                    Status = newStatus,
                    StatusUpdatedAt = DateTimeOffset.UtcNow,
                    StatusUpdatedByUserId = http.Caller().SubjectId,
                    StatusReason = string.IsNullOrWhiteSpace(payload.Reason) ? null : payload.Reason
                };
                proposals[index] = proposal;
                return Results.Ok(proposal);
            }
        });
    }

    private static Dictionary<string, string> Copy<TValue>(IEnumerable<KeyValuePair<string, TValue>>? source) =>
        (source ?? []).ToDictionary(p => p.Key, p => p.Value as string ?? string.Empty, StringComparer.OrdinalIgnoreCase);
}
