// Stand-in for the WelsaTo API server: status questions, agent feedback, task context heartbeats
// and ensemble runs. The status answers are computed from the other three.
using System.Text.Json;
using System.Text.RegularExpressions;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Ensembles;
using WelsaTo.Core.Enums;
using WelsaTo.Core.Models;
using WelsaTo.Core.StatusQueries;
using WelsaTo.Tasks.ContextSync;

namespace WelsaTo.Api.Stub;

public static class StatusRoutes
{
    public sealed record SeedStatusIntent(string IntentId, string DisplayName, string Description, string Source, string[] Keywords, string[] FollowUps);

    public sealed record SeedContextTask(Guid TaskId, Guid WorkspaceId, string Title, List<SeedContextUpdate> Updates);

    public sealed record SeedContextUpdate(Guid UpdateId, string Source, string Summary, DateTimeOffset OccurredAt, string? Link);

    public sealed record SeedFeedback(Guid WorkspaceId, Guid TaskId, string AgentName, bool? IsHelpful, string? Comment, DateTimeOffset SubmittedAt);

    public sealed record SeedEnsemble(string EnsembleId, Guid WorkspaceId, string Name, string Version, List<SeedEnsembleStage> Stages);

    public sealed record SeedEnsembleStage(string StageId, string Name, string[] Agents, string[]? Requires, int MaxAttempts);

    // The program names only Success (0); any other number reads as a failed agent.
    private const AgentResultStatus AgentFailed = (AgentResultStatus)1;
    private static readonly TimeSpan AttemptPerAgent = TimeSpan.FromMilliseconds(500);

    private sealed record Heartbeat(Guid Id, Guid AgentId, DateTimeOffset At);

    private static List<SeedStatusIntent> _intents = [];
    private static List<SeedContextTask> _tasks = [];
    private static List<SeedEnsemble> _ensembles = [];
    private static List<(Guid WorkspaceId, Feedback Feedback)> _feedback = [];
    private static Dictionary<Guid, List<Heartbeat>> _heartbeats = [];
    private static List<(Guid WorkspaceId, AgentEnsembleInvocationResult Run)> _runs = [];

    public static void MapStatusRoutes(this WebApplication app, StubState state)
    {
        _intents = state.Section<List<SeedStatusIntent>>("statusIntents") ?? [];
        _tasks = state.Section<List<SeedContextTask>>("contextTasks") ?? [];
        _ensembles = state.Section<List<SeedEnsemble>>("ensembles") ?? [];
        _feedback = (state.Section<List<SeedFeedback>>("agentFeedback") ?? [])
            .Select(f => (f.WorkspaceId, new Feedback(Guid.NewGuid(), f.TaskId, ExecutionType.Unknown, f.AgentName, f.IsHelpful, f.Comment, f.SubmittedAt, AgentFeedbackSource.Cli, null, null, null, null, null)))
            .ToList();
        _heartbeats = [];
        _runs = [];

        app.MapPost("/workspaces/{workspaceId:guid}/status/queries", (Guid workspaceId, StatusQueryRequestDto query, HttpContext http) =>
        {
            if (state.CheckWorkspace(http, workspaceId) is { } denied)
            {
                return denied;
            }

            if (string.IsNullOrWhiteSpace(query.QueryText) || string.IsNullOrWhiteSpace(query.ActorId))
            {
                return Results.BadRequest("queryText and actorId are required.");
            }

            SeedStatusIntent? intent;
            double confidence;
            if (!string.IsNullOrWhiteSpace(query.ExplicitIntentId))
            {
                intent = _intents.FirstOrDefault(i => string.Equals(i.IntentId, query.ExplicitIntentId, StringComparison.OrdinalIgnoreCase));
                if (intent is null)
                {
                    return Results.NotFound($"Status intent '{query.ExplicitIntentId}' was not found.");
                }

                confidence = 1.0;
            }
            else
            {
                // The intent whose keywords the question names most often wins; each match adds confidence.
                var words = Regex.Split(query.QueryText.ToLowerInvariant(), @"\W+").ToHashSet();
                var best = _intents.Select(i => (Intent: i, Matches: i.Keywords.Count(words.Contains))).MaxBy(m => m.Matches);
                if (best.Intent is null || best.Matches == 0)
                {
                    return Results.BadRequest($"No status intent matches '{query.QueryText}'. Known intents: {string.Join(", ", _intents.Select(i => i.IntentId))}.");
                }

                intent = best.Intent;
                confidence = Math.Round(Math.Min(0.99, 0.55 + 0.15 * best.Matches), 2);
            }

            var parameters = query.Parameters
                .Where(p => !string.IsNullOrWhiteSpace(p.Value))
                .ToDictionary(p => p.Key, p => p.Value!, StringComparer.OrdinalIgnoreCase);
            IReadOnlyList<StatusQuerySectionDto> sections;
            lock (state.Sync)
            {
                sections = intent.Source switch
                {
                    "feedback" => FeedbackSections(workspaceId, parameters),
                    "tasks" => TaskSections(workspaceId, parameters),
                    _ => EnsembleSections(workspaceId, parameters)
                };
            }

            return Results.Ok(new StatusQueryResponseDto
            {
                IntentId = intent.IntentId,
                DisplayName = intent.DisplayName,
                Confidence = confidence,
                Description = intent.Description,
                Sections = sections,
                FollowUpSuggestions = intent.FollowUps
            });
        });

        app.MapPost("/workspaces/{workspaceId:guid}/feedback", (Guid workspaceId, FeedbackSubmissionDto body, HttpContext http) =>
        {
            if (state.CheckWorkspace(http, workspaceId) is { } denied)
            {
                return denied;
            }

            if (body.TaskId == Guid.Empty || string.IsNullOrWhiteSpace(body.AgentName))
            {
                return Results.BadRequest("taskId and agentName are required.");
            }

            if (!Enum.IsDefined(body.ExecutionType))
            {
                return Results.BadRequest($"Execution type {(int)body.ExecutionType} is not known.");
            }

            if (!_tasks.Any(t => t.TaskId == body.TaskId && t.WorkspaceId == workspaceId))
            {
                return Results.NotFound($"Task {body.TaskId:D} was not found in workspace {workspaceId:D}.");
            }

            var feedback = new Feedback(Guid.NewGuid(), body.TaskId, body.ExecutionType, body.AgentName.Trim(), body.IsHelpful, body.Comment,
                DateTimeOffset.UtcNow, AgentFeedbackSource.Cli, body.SuggestedAgent, body.Category, body.PromptId, body.PromptVersion, body.Feature);
            lock (state.Sync)
            {
                _feedback.Add((workspaceId, feedback));
            }

            return Results.Created($"/workspaces/{workspaceId:D}/feedback/{feedback.Id:D}", feedback);
        });

        // Each heartbeat returns the task's updates that arrived since this agent's previous
        // heartbeat: the seeded ones, feedback on the task and other agents' check-ins.
        app.MapPost("/api/tasks/{taskId:guid}/context/heartbeat", (Guid taskId, TaskContextHeartbeatTriggerRequest body, HttpContext http) =>
        {
            if (body.AgentId == Guid.Empty || body.WorkspaceId == Guid.Empty)
            {
                return Results.BadRequest("AgentId and WorkspaceId are required.");
            }

            var task = _tasks.FirstOrDefault(t => t.TaskId == taskId && t.WorkspaceId == body.WorkspaceId);
            if (task is null)
            {
                return Results.NotFound($"Task {taskId:D} was not found in workspace {body.WorkspaceId:D}.");
            }

            if (state.CheckWorkspace(http, task.WorkspaceId) is { } denied)
            {
                return denied;
            }

            lock (state.Sync)
            {
                var heartbeats = _heartbeats.TryGetValue(taskId, out var list) ? list : _heartbeats[taskId] = [];
                var previous = heartbeats.LastOrDefault(h => h.AgentId == body.AgentId)?.At;
                var now = DateTimeOffset.UtcNow;
                var updates = TaskUpdates(task, except: body.AgentId)
                    .Where(u => previous is null || u.OccurredAt > previous)
                    .OrderBy(u => u.OccurredAt)
                    .ToList();
                heartbeats.Add(new Heartbeat(Guid.NewGuid(), body.AgentId, now));

                return Results.Ok(new TaskContextHeartbeatSnapshot
                {
                    WorkspaceId = task.WorkspaceId,
                    TaskId = taskId,
                    HeartbeatAt = now,
                    LastAcknowledgedAt = previous,
                    Updates = updates
                });
            }
        });

        // Runs the named ensemble's stages in order. A stage whose required inputs the request
        // lacks fails after all its attempts, and the stages after it are not run.
        app.MapPost("/api/workspaces/{workspaceId:guid}/ensembles/invoke", (Guid workspaceId, AgentEnsembleInvocationRequest request, HttpContext http) =>
        {
            if (state.CheckWorkspace(http, workspaceId) is { } denied)
            {
                return denied;
            }

            var properties = new Dictionary<string, JsonElement>(request.Properties ?? [], StringComparer.OrdinalIgnoreCase);
            if (!properties.TryGetValue("ensembleId", out var idElement) || idElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(idElement.GetString()))
            {
                return Results.BadRequest("ensembleId is required.");
            }

            var ensembleId = idElement.GetString()!;
            var ensemble = _ensembles.FirstOrDefault(e => e.WorkspaceId == workspaceId && string.Equals(e.EnsembleId, ensembleId, StringComparison.OrdinalIgnoreCase));
            if (ensemble is null)
            {
                return Results.NotFound($"Ensemble '{ensembleId}' was not found in workspace {workspaceId:D}.");
            }

            if (properties.TryGetValue("inputs", out var inputsElement) && inputsElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
            {
                return Results.BadRequest("inputs must be an object.");
            }

            var inputs = inputsElement.ValueKind == JsonValueKind.Object
                ? inputsElement.EnumerateObject()
                    .Where(p => p.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) && !(p.Value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(p.Value.GetString())))
                    .Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : [];
            var correlationId = properties.TryGetValue("correlationId", out var correlation) && correlation.ValueKind == JsonValueKind.String
                ? correlation.GetString()!
                : Guid.NewGuid().ToString("N");

            var startedAt = DateTimeOffset.UtcNow;
            var cursor = startedAt;
            var failed = false;
            var stages = new List<AgentEnsembleStageResult>();
            foreach (var stage in ensemble.Stages)
            {
                var descriptor = new AgentEnsembleStageDescriptor { StageId = stage.StageId, Name = stage.Name };
                if (failed)
                {
                    stages.Add(new AgentEnsembleStageResult { Stage = descriptor, StartedAt = cursor, CompletedAt = cursor });
                    continue;
                }

                var missing = (stage.Requires ?? []).Where(r => !inputs.Contains(r)).ToList();
                var attempts = missing.Count == 0 ? 1 : Math.Max(1, stage.MaxAttempts);
                var duration = AttemptPerAgent * stage.Agents.Length * attempts;
                stages.Add(new AgentEnsembleStageResult
                {
                    Stage = descriptor,
                    AttemptCount = attempts,
                    Succeeded = missing.Count == 0,
                    Duration = duration,
                    StartedAt = cursor,
                    CompletedAt = cursor + duration,
                    FinalResult = new AgentEnsembleAttemptResult
                    {
                        Results = stage.Agents.Select(agent => missing.Count == 0
                            ? new AgentResult { AgentName = agent, Status = AgentResultStatus.Success }
                            : new AgentResult { AgentName = agent, Status = AgentFailed, ErrorMessage = $"Missing input: {string.Join(", ", missing)}." }).ToList()
                    }
                });
                cursor += duration;
                failed = missing.Count > 0;
            }

            var run = new AgentEnsembleInvocationResult
            {
                Ensemble = new AgentEnsembleDescriptor { EnsembleId = ensemble.EnsembleId, Name = ensemble.Name, Version = ensemble.Version },
                CorrelationId = correlationId,
                StartedAt = startedAt,
                CompletedAt = cursor,
                Duration = cursor - startedAt,
                Succeeded = !failed,
                StageResults = stages
            };
            lock (state.Sync)
            {
                _runs.Add((workspaceId, run));
            }

            return Results.Ok(run);
        });
    }

    private static IEnumerable<TaskContextUpdate> TaskUpdates(SeedContextTask task, Guid? except = null)
    {
        var seeded = task.Updates.Select(u => new TaskContextUpdate { UpdateId = u.UpdateId, Source = u.Source, Summary = u.Summary, OccurredAt = u.OccurredAt, Link = u.Link });
        var feedback = _feedback.Where(f => f.Feedback.TaskId == task.TaskId).Select(f => new TaskContextUpdate
        {
            UpdateId = f.Feedback.Id,
            Source = "feedback",
            Summary = $"{f.Feedback.AgentName} rated {(f.Feedback.IsHelpful switch { true => "helpful", false => "not helpful", null => "unrated" })}" + (string.IsNullOrWhiteSpace(f.Feedback.Comment) ? "" : $": {f.Feedback.Comment}"),
            OccurredAt = f.Feedback.SubmittedAt
        });
        var checkIns = (_heartbeats.GetValueOrDefault(task.TaskId) ?? []).Where(h => h.AgentId != except).Select(h => new TaskContextUpdate
        {
            UpdateId = h.Id,
            Source = "agent",
            Summary = $"Agent {h.AgentId:D} checked in.",
            OccurredAt = h.At
        });
        return seeded.Concat(feedback).Concat(checkIns);
    }

    private static List<StatusQuerySectionDto> FeedbackSections(Guid workspaceId, Dictionary<string, string> parameters)
    {
        var agent = parameters.GetValueOrDefault("agent");
        var entries = _feedback.Where(f => f.WorkspaceId == workspaceId && (agent is null || string.Equals(f.Feedback.AgentName, agent, StringComparison.OrdinalIgnoreCase)))
            .Select(f => f.Feedback).ToList();
        return
        [
            new StatusQuerySectionDto
            {
                Title = "Feedback totals",
                Description = agent is null ? null : $"Only feedback on agent '{agent}'.",
                Scalars = new Dictionary<string, object?>
                {
                    ["submissions"] = entries.Count,
                    ["helpful"] = entries.Count(f => f.IsHelpful == true),
                    ["notHelpful"] = entries.Count(f => f.IsHelpful == false),
                    ["unrated"] = entries.Count(f => f.IsHelpful is null)
                }
            },
            new StatusQuerySectionDto
            {
                Title = "By agent",
                Items = entries.GroupBy(f => f.AgentName, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
                    {
                        ["agent"] = g.Key,
                        ["submissions"] = g.Count(),
                        ["helpful"] = g.Count(f => f.IsHelpful == true),
                        ["notHelpful"] = g.Count(f => f.IsHelpful == false),
                        ["lastComment"] = g.OrderBy(f => f.SubmittedAt).LastOrDefault(f => !string.IsNullOrWhiteSpace(f.Comment))?.Comment
                    }).ToList()
            }
        ];
    }

    private static List<StatusQuerySectionDto> TaskSections(Guid workspaceId, Dictionary<string, string> parameters)
    {
        var taskFilter = parameters.GetValueOrDefault("task");
        var tasks = _tasks.Where(t => t.WorkspaceId == workspaceId && (taskFilter is null || t.TaskId.ToString("D") == taskFilter.ToLowerInvariant())).ToList();
        var heartbeats = tasks.SelectMany(t => _heartbeats.GetValueOrDefault(t.TaskId) ?? []).ToList();
        return
        [
            new StatusQuerySectionDto
            {
                Title = "Task context",
                Scalars = new Dictionary<string, object?>
                {
                    ["tasks"] = tasks.Count,
                    ["tasksWithHeartbeats"] = tasks.Count(t => _heartbeats.ContainsKey(t.TaskId)),
                    ["heartbeats"] = heartbeats.Count
                },
                Items = tasks.Select(t => (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
                {
                    ["task"] = t.Title,
                    ["taskId"] = t.TaskId,
                    ["updates"] = TaskUpdates(t).Count(),
                    ["agents"] = (_heartbeats.GetValueOrDefault(t.TaskId) ?? []).Select(h => h.AgentId).Distinct().Count(),
                    ["lastHeartbeat"] = _heartbeats.GetValueOrDefault(t.TaskId)?.Last().At
                }).ToList()
            }
        ];
    }

    private static List<StatusQuerySectionDto> EnsembleSections(Guid workspaceId, Dictionary<string, string> parameters)
    {
        var ensembleFilter = parameters.GetValueOrDefault("ensemble");
        var ensembles = _ensembles.Where(e => e.WorkspaceId == workspaceId && (ensembleFilter is null || string.Equals(e.EnsembleId, ensembleFilter, StringComparison.OrdinalIgnoreCase))).ToList();
        var runs = _runs.Where(r => r.WorkspaceId == workspaceId && ensembles.Any(e => e.EnsembleId == r.Run.Ensemble.EnsembleId)).Select(r => r.Run).ToList();
        return
        [
            new StatusQuerySectionDto
            {
                Title = "Ensemble runs",
                Scalars = new Dictionary<string, object?>
                {
                    ["runs"] = runs.Count,
                    ["succeeded"] = runs.Count(r => r.Succeeded),
                    ["failed"] = runs.Count(r => !r.Succeeded)
                },
                Items = ensembles.Select(e =>
                {
                    var own = runs.Where(r => r.Ensemble.EnsembleId == e.EnsembleId).ToList();
                    return (IReadOnlyDictionary<string, object?>)new Dictionary<string, object?>
                    {
                        ["ensemble"] = e.Name,
                        ["ensembleId"] = e.EnsembleId,
                        ["version"] = e.Version,
                        ["stages"] = e.Stages.Count,
                        ["runs"] = own.Count,
                        ["lastRun"] = own.Count == 0 ? "never" : own[^1].Succeeded ? "succeeded" : "failed"
                    };
                }).ToList()
            }
        ];
    }
}
