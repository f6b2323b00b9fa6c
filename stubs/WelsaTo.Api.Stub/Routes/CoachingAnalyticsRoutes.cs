// Stand-in for the WelsaTo API server: reviewer coaching export, agent performance analytics and
// agent memory telemetry, all computed from read-only seeded records.
using System.Globalization;
using System.Text;
using WelsaTo.Cli.Models;

namespace WelsaTo.Api.Stub;

/// <summary>One review, dated relative to the stand-in's start.</summary>
public sealed record SeedCoachingReview(Guid WorkspaceId, string Reviewer, double DaysAgo, string Comment, double ResponseSeconds);

/// <summary>A memory record plus the usage figures telemetry is computed from.</summary>
public sealed record SeedMemoryRecord(
    Guid WorkspaceId, Guid MemoryId, string AgentId, string? Domain, string Content, string? Summary, string[]? Tags,
    double? Confidence, string? SourceType, DateTime CreatedUtc, string? CreatedBy, DateTime UpdatedUtc,
    double? LastAccessedDaysAgo, int Retrievals, int Hits, double? RetrievalLatencyMs, double PersistenceLatencyMs);

public static class CoachingAnalyticsRoutes
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static void MapCoachingAnalyticsRoutes(this WebApplication app, StubState state)
    {
        var started = DateTime.UtcNow;
        var reviews = state.Section<List<SeedCoachingReview>>("coachingReviews") ?? [];
        var snapshots = (state.Section<List<AgentPerformanceSnapshotCliDto>>("agentPerformanceSnapshots") ?? []).Select(Derive).ToList();
        var memories = state.Section<List<SeedMemoryRecord>>("agentMemoryRecords") ?? [];

        // Per reviewer of the caller's workspace with enough reviews in the window: how many
        // comments fall under the word threshold and how many answers came slower than allowed.
        app.MapGet("/api/admin/reviewer-coaching/export", (int? lookbackDays, int? minimumReviews, int? commentWordThreshold, int? responseTimeThresholdSeconds, HttpContext http) =>
        {
            var caller = http.Caller();
            if (WorkItemsRoutes.CheckAdmin(state, http, caller.WorkspaceId) is { } denied)
            {
                return denied;
            }

            if ((OutOfRange("lookbackDays", lookbackDays, 1, 365) ?? OutOfRange("minimumReviews", minimumReviews, 1, 1000)
                ?? OutOfRange("commentWordThreshold", commentWordThreshold, 1, 2000) ?? OutOfRange("responseTimeThresholdSeconds", responseTimeThresholdSeconds, 1, 86400)) is { } error)
            {
                return Results.BadRequest(error);
            }

            var csv = new StringBuilder("reviewer,reviews,averageCommentWords,averageResponseSeconds,shortComments,slowResponses,coaching\n");
            var rows = reviews
                .Where(r => r.WorkspaceId == caller.WorkspaceId && r.DaysAgo <= lookbackDays)
                .GroupBy(r => r.Reviewer, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() >= minimumReviews)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var group in rows)
            {
                var words = group.Select(r => r.Comment.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length).ToList();
                var shortComments = words.Count(w => w < commentWordThreshold);
                var slowResponses = group.Count(r => r.ResponseSeconds > responseTimeThresholdSeconds);
                var coaching = new List<string>();
                if (shortComments * 2 > words.Count)
                {
                    coaching.Add("write fuller comments");
                }

                if (slowResponses * 2 > words.Count)
                {
                    coaching.Add("respond sooner");
                }

                csv.Append(string.Join(',', Csv(group.Key), words.Count, words.Average().ToString("0.#", Invariant),
                    group.Average(r => r.ResponseSeconds).ToString("0.#", Invariant), shortComments, slowResponses,
                    coaching.Count == 0 ? "on track" : string.Join("; ", coaching))).Append('\n');
            }

            var slug = state.FindWorkspace(caller.WorkspaceId)!.Slug;
            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"reviewer-coaching-{slug}-{lookbackDays}d.csv");
        });

        const string performancePath = "/api/workspaces/{workspaceId:guid}/analytics/agent-performance";

        app.MapGet(performancePath, (Guid workspaceId, string? agent, string? taskType, HttpContext http) =>
            state.CheckWorkspace(http, workspaceId) ?? Results.Ok(Filter(snapshots, workspaceId, agent, taskType)));

        app.MapGet(performancePath + "/export", (Guid workspaceId, string? agent, string? taskType, HttpContext http) =>
        {
            if (state.CheckWorkspace(http, workspaceId) is { } denied)
            {
                return denied;
            }

            var csv = new StringBuilder("agent,taskType,totalExecutions,successRate,failureRate,escalationRate,retryRate,overrideRate,averageDurationSeconds,averageCostUsd,lastUpdated\n");
            foreach (var s in Filter(snapshots, workspaceId, agent, taskType))
            {
                csv.Append(string.Join(',', Csv(s.Agent), Csv(s.TaskType), Number(s.TotalExecutions), Number(s.SuccessRate), Number(s.FailureRate),
                    Number(s.EscalationRate), Number(s.RetryRate), Number(s.OverrideRate), Number(s.AverageDurationSeconds), Number(s.AverageCostUsd),
                    s.LastUpdated.ToString("O", Invariant))).Append('\n');
            }

            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"agent-performance-{state.FindWorkspace(workspaceId)!.Slug}.csv");
        });

        // Active means read within the last seven days; the hit rate is hits over retrievals.
        app.MapGet("/api/agent-memory/telemetry", (Guid? workspaceId, HttpContext http) =>
        {
            if (workspaceId is null)
            {
                return Results.BadRequest("workspaceId is required.");
            }

            if (state.CheckWorkspace(http, workspaceId.Value) is { } denied)
            {
                return denied;
            }

            var own = memories.Where(m => m.WorkspaceId == workspaceId).ToList();
            var retrievals = own.Sum(m => m.Retrievals);
            return Results.Ok(new AgentMemoryTelemetryResponseDto(
                own.Count,
                own.Count(m => m.LastAccessedDaysAgo <= 7),
                retrievals == 0 ? 0 : (double)own.Sum(m => m.Hits) / retrievals,
                Median(own.Where(m => m.RetrievalLatencyMs.HasValue).Select(m => m.RetrievalLatencyMs!.Value)),
                Median(own.Select(m => m.PersistenceLatencyMs))));
        });

        // Newest first; the tag must match one of the record's tags, the search any of content,
        // summary or domain.
        app.MapGet("/workspaces/{workspaceId:guid}/agent-memory", (Guid workspaceId, string? agentId, string? tag, string? search, int? limit, HttpContext http) =>
        {
            if (state.CheckWorkspace(http, workspaceId) is { } denied)
            {
                return denied;
            }

            if (limit <= 0)
            {
                return Results.BadRequest("limit must be greater than zero.");
            }

            var found = memories
                .Where(m => m.WorkspaceId == workspaceId)
                .Where(m => agentId is null || string.Equals(m.AgentId, agentId, StringComparison.OrdinalIgnoreCase))
                .Where(m => tag is null || (m.Tags ?? []).Contains(tag, StringComparer.OrdinalIgnoreCase))
                .Where(m => search is null || new[] { m.Content, m.Summary, m.Domain }.Any(text => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
                .OrderByDescending(m => m.CreatedUtc)
                .Take(limit ?? int.MaxValue)
                .Select(m => new AgentMemoryRecordDto(m.MemoryId, m.AgentId, m.Domain, m.Content, m.Summary, m.Tags, m.Confidence, null, null,
                    m.SourceType, m.CreatedUtc, m.CreatedBy, null, m.UpdatedUtc, null, m.LastAccessedDaysAgo is { } days ? started.AddDays(-days) : (DateTime?)null));
            return Results.Ok(found.ToList());
        });
    }

    /// <summary>Totals and the rates and averages over them (timeouts count as failures); null where there is nothing to divide by.</summary>
    private static AgentPerformanceSnapshotCliDto Derive(AgentPerformanceSnapshotCliDto s)
    {
        var total = s.SuccessCount + s.FailureCount + s.TimedOutCount;
        double? Per(double value, double over) => over == 0 ? null : value / over;
        return s with
        {
            TotalExecutions = total,
            SuccessRate = Per(s.SuccessCount, total),
            FailureRate = Per(s.FailureCount + s.TimedOutCount, total),
            EscalationRate = Per(s.EscalationCount, total),
            RetryRate = Per(s.RetryAttemptCount, total),
            OverrideRate = Per(s.ManualOverrideCount, total),
            AverageDurationSeconds = Per(s.TotalDurationSeconds, total),
            AverageInputTokens = Per(s.TotalInputTokens, total),
            AverageOutputTokens = Per(s.TotalOutputTokens, total),
            AverageCostUsd = Per(s.TotalCostUsd, total),
            AverageReviewerSentiment = Per(s.ReviewerSentimentSum, s.ReviewerSentimentSampleCount)
        };
    }

    private static List<AgentPerformanceSnapshotCliDto> Filter(List<AgentPerformanceSnapshotCliDto> snapshots, Guid workspaceId, string? agent, string? taskType) => snapshots
        .Where(s => s.WorkspaceId == workspaceId)
        .Where(s => string.IsNullOrWhiteSpace(agent) || s.Agent.Contains(agent, StringComparison.OrdinalIgnoreCase))
        .Where(s => string.IsNullOrWhiteSpace(taskType) || s.TaskType.Contains(taskType, StringComparison.OrdinalIgnoreCase))
        .OrderBy(s => s.Agent, StringComparer.Ordinal).ThenBy(s => s.TaskType, StringComparer.Ordinal)
        .ToList();

    private static string? OutOfRange(string name, int? value, int min, int max) =>
        value is null || value < min || value > max ? $"{name} is required and must be between {min} and {max}." : null;

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.Order().ToList();
        return sorted.Count == 0 ? 0 : sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
    }

    private static string Number(double? value) => value?.ToString("0.####", Invariant) ?? "";

    private static string Csv(string value) =>
        value.IndexOfAny([',', '"', '\n']) < 0 ? value : $"\"{value.Replace("\"", "\"\"")}\"";
}
