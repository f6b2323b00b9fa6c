// Stand-in for the WelsaTo API server: work item transitions and workspace notification routing.
using WelsaTo.Cli.Models;
using WelsaTo.Core.Notifications;

namespace WelsaTo.Api.Stub;

/// <summary>A workflow transition: allowed from any of the From statuses, moving the item to To.</summary>
public sealed record SeedWorkItemTransition(string Id, string Name, string[] From, string To);

public sealed record SeedWorkItem(Guid WorkspaceId, string ProjectKey, string Id, string Title, string Status);

public static class WorkItemsRoutes
{
    private sealed class WorkItem(SeedWorkItem seed)
    {
        public SeedWorkItem Seed { get; } = seed;

        public string Status { get; set; } = seed.Status;
    }

    private static List<SeedWorkItemTransition> _transitions = [];
    private static List<WorkItem> _items = [];
    private static Dictionary<Guid, NotificationRoutingRuleSet> _routing = [];

    public static void MapWorkItemsRoutes(this WebApplication app, StubState state)
    {
        _transitions = state.Section<List<SeedWorkItemTransition>>("workItemTransitions") ?? [];
        _items = (state.Section<List<SeedWorkItem>>("workItems") ?? []).Select(i => new WorkItem(i)).ToList();
        _routing = state.Section<Dictionary<Guid, NotificationRoutingRuleSet>>("notificationRouting") ?? [];

        const string transitionsPath = "/api/projects/{projectKey}/items/{workItemId}/transitions";

        app.MapGet(transitionsPath, (string projectKey, string workItemId, HttpContext http) =>
        {
            lock (state.Sync)
            {
                if (FindItem(http, projectKey, workItemId) is not { } item)
                {
                    return ItemNotFound(projectKey, workItemId);
                }

                return Results.Ok(Allowed(item).Select(t => new WorkItemTransitionDto { Id = t.Id, Name = t.Name, TargetStatus = t.To }).ToList());
            }
        });

        // The transition is named by id or by name (ignoring case); it must be allowed from the
        // item's current status.
        app.MapPost(transitionsPath, (string projectKey, string workItemId, WorkItemTransitionApplyRequest body, HttpContext http) =>
        {
            if (string.IsNullOrWhiteSpace(body.Transition))
            {
                return Results.BadRequest("Transition is required.");
            }

            var requested = body.Transition.Trim();
            var transition = _transitions.FirstOrDefault(t => t.Id == requested)
                ?? _transitions.FirstOrDefault(t => string.Equals(t.Name, requested, StringComparison.OrdinalIgnoreCase));
            lock (state.Sync)
            {
                if (FindItem(http, projectKey, workItemId) is not { } item)
                {
                    return ItemNotFound(projectKey, workItemId);
                }

                if (transition is null)
                {
                    return Results.NotFound($"Transition '{requested}' is not part of the workflow.");
                }

                if (!Allowed(item).Contains(transition))
                {
                    return Results.Conflict($"Transition '{transition.Name}' is not allowed from status '{item.Status}'. Allowed: {string.Join(", ", Allowed(item).Select(t => t.Name))}.");
                }

                item.Status = transition.To;
                return Results.Ok(new WorkItemTransitionApplyResponseDto { Status = item.Status });
            }
        });

        const string routingPath = "/admin/workspaces/{workspaceId:guid}/notifications/routing";

        app.MapGet(routingPath, (Guid workspaceId, HttpContext http) =>
        {
            if (CheckAdmin(state, http, workspaceId) is { } denied)
            {
                return denied;
            }

            lock (state.Sync)
            {
                return Results.Ok(_routing.GetValueOrDefault(workspaceId) ?? NotificationRoutingRuleSet.Empty);
            }
        });

        // Replaces the workspace's whole rule set. Every rule must name a catalog event, once.
        app.MapPut(routingPath, (Guid workspaceId, NotificationRoutingRuleSet ruleSet, HttpContext http) =>
        {
            if (CheckAdmin(state, http, workspaceId) is { } denied)
            {
                return denied;
            }

            ruleSet.EnsureDefaults();
            var known = new NotificationCatalog().GetAll().Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var unknown = ruleSet.Rules.Select(r => r.EventId).Where(id => !known.Contains(id)).ToList();
            if (unknown.Count > 0)
            {
                return Results.BadRequest($"Unknown notification event(s): {string.Join(", ", unknown.Select(id => $"'{id}'"))}. Known: {string.Join(", ", known)}.");
            }

            var repeated = ruleSet.Rules.GroupBy(r => r.EventId, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (repeated.Count > 0)
            {
                return Results.BadRequest($"Each event may have one rule; repeated: {string.Join(", ", repeated)}.");
            }

            if (ruleSet.Rules.SelectMany(r => r.Routes).FirstOrDefault(route => !Enum.IsDefined(route.Platform)) is { } badRoute)
            {
                return Results.BadRequest($"Platform {(int)badRoute.Platform} is not known.");
            }

            lock (state.Sync)
            {
                _routing[workspaceId] = ruleSet;
            }

            return Results.NoContent();
        });
    }

    /// <summary>Items are visible only to callers of their own workspace.</summary>
    private static WorkItem? FindItem(HttpContext http, string projectKey, string workItemId) => _items.FirstOrDefault(i =>
        i.Seed.WorkspaceId == http.Caller().WorkspaceId
        && string.Equals(i.Seed.ProjectKey, projectKey, StringComparison.OrdinalIgnoreCase)
        && string.Equals(i.Seed.Id, workItemId, StringComparison.OrdinalIgnoreCase));

    private static IResult ItemNotFound(string projectKey, string workItemId) =>
        Results.NotFound($"Work item '{workItemId}' was not found in project '{projectKey}'.");

    private static List<SeedWorkItemTransition> Allowed(WorkItem item) =>
        _transitions.Where(t => t.From.Contains(item.Status, StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>Workspace admin routes: the workspace must exist and the caller must be its admin.</summary>
    internal static IResult? CheckAdmin(StubState state, HttpContext http, Guid workspaceId)
    {
        if (state.CheckWorkspace(http, workspaceId) is { } denied)
        {
            return denied;
        }

        return http.Caller().Roles.Contains("admin", StringComparer.OrdinalIgnoreCase)
            ? null
            : Results.Json("The admin role is required.", statusCode: StatusCodes.Status403Forbidden);
    }
}
