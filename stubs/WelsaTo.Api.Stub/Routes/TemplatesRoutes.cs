// Stand-in for the WelsaTo API server: workspace templates, their team adoption dashboard and the
// lifecycle of their versions and promotions, kept in memory.
using WelsaTo.Cli.Models;
using WelsaTo.Cli.Services;
using WelsaTo.Core.Templates;

namespace WelsaTo.Api.Stub;

public sealed record SeedTemplateTeam(Guid TeamId, Guid WorkspaceId, string Name, string? Description, string[] Members, string[] Projects, string[] Repositories);

public sealed record SeedTemplate(Guid WorkspaceId, string Name, string? Category, List<TemplateLifecycleVersionSnapshotDto> Versions, List<TemplateLifecyclePromotionDto> Promotions);

public sealed record SeedTemplateInstallation(Guid WorkspaceId, Guid TeamId, string TemplateName, bool Succeeded, int TasksCreated, int TasksCompleted, DateTimeOffset AppliedAt);

public static class TemplatesRoutes
{
    private sealed record Seed(List<SeedTemplateTeam>? Teams, List<SeedTemplate>? Templates, List<SeedTemplateInstallation>? Installations);

    private static List<SeedTemplateTeam> _teams = [];
    private static List<SeedTemplate> _templates = [];
    private static List<SeedTemplateInstallation> _installations = [];

    public static void MapTemplatesRoutes(this WebApplication app, StubState state)
    {
        var seed = state.Section<Seed>("templates");
        _teams = seed?.Teams ?? [];
        _templates = seed?.Templates ?? [];
        _installations = seed?.Installations ?? [];

        // Totals and adoption are summed from the workspace's installations; a team's templates are
        // the ones it has installed, and the active ones are those with a successful installation.
        app.MapGet("/api/workspaces/{workspaceId:guid}/templates/dashboard", (Guid workspaceId, HttpContext http) =>
        {
            if (state.CheckWorkspace(http, workspaceId) is { } denied)
            {
                return denied;
            }

            lock (state.Sync)
            {
                var installs = _installations.Where(i => i.WorkspaceId == workspaceId).ToList();
                var teams = _teams.Where(t => t.WorkspaceId == workspaceId).Select(team =>
                {
                    var own = installs.Where(i => i.TeamId == team.TeamId).ToList();
                    var perTemplate = own.GroupBy(i => i.TemplateName, StringComparer.OrdinalIgnoreCase)
                        .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(g => new TemplateDashboardTeamTemplateDto
                        {
                            TemplateName = g.Key,
                            Category = _templates.FirstOrDefault(t => t.WorkspaceId == workspaceId && SameName(t.Name, g.Key))?.Category,
                            Adoption = new TemplateDashboardAdoptionSnapshotDto(
                                g.Count(i => i.Succeeded), g.Count(i => !i.Succeeded),
                                g.Sum(i => i.TasksCreated), g.Sum(i => i.TasksCompleted), g.Max(i => i.AppliedAt))
                        })
                        .ToList();
                    return new TemplateDashboardTeamDto
                    {
                        TeamId = team.TeamId,
                        Name = team.Name,
                        Description = team.Description,
                        MemberCount = team.Members.Length,
                        ProjectCount = team.Projects.Length,
                        RepositoryCount = team.Repositories.Length,
                        TotalTemplates = perTemplate.Count,
                        ActiveTemplates = perTemplate.Count(t => t.Adoption.SuccessfulInstallations > 0),
                        Adoption = Sum(own),
                        Templates = perTemplate
                    };
                }).ToList();

                return Results.Ok(new TemplateDashboardDto
                {
                    TotalTemplates = _templates.Count(t => t.WorkspaceId == workspaceId),
                    Adoption = Sum(installs),
                    Teams = teams
                });
            }
        });

        app.MapGet("/api/workspaces/{workspaceId:guid}/templates/lifecycle/{template}", (Guid workspaceId, string template, HttpContext http) =>
        {
            if (state.CheckWorkspace(http, workspaceId) is { } denied)
            {
                return denied;
            }

            lock (state.Sync)
            {
                return FindTemplate(workspaceId, template) is { } found
                    ? Results.Ok(new TemplateLifecycleTimelineDto(found.Versions.ToList(), found.Promotions.ToList()))
                    : Results.NotFound($"Template '{template}' was not found.");
            }
        });

        app.MapPost("/api/workspaces/{workspaceId:guid}/templates/lifecycle/{template}/promotions/{promotionId:guid}/approve",
            (Guid workspaceId, string template, Guid promotionId, TemplateLifecyclePromotionDecision body, HttpContext http) =>
                Decide(http, state, workspaceId, template, promotionId, body, WorkspaceTemplatePromotionState.Approved));

        app.MapPost("/api/workspaces/{workspaceId:guid}/templates/lifecycle/{template}/promotions/{promotionId:guid}/reject",
            (Guid workspaceId, string template, Guid promotionId, TemplateLifecyclePromotionDecision body, HttpContext http) =>
                Decide(http, state, workspaceId, template, promotionId, body, WorkspaceTemplatePromotionState.Rejected));
    }

    /// <summary>
    /// Decides a pending promotion; an approved one also activates its version at the target stage.
    /// </summary>
    private static IResult Decide(HttpContext http, StubState state, Guid workspaceId, string template, Guid promotionId,
        TemplateLifecyclePromotionDecision body, WorkspaceTemplatePromotionState decision)
    {
        if (state.CheckWorkspace(http, workspaceId) is { } denied)
        {
            return denied;
        }

        if (string.IsNullOrWhiteSpace(body.Reviewer))
        {
            return Results.BadRequest("reviewer is required.");
        }

        if (decision == WorkspaceTemplatePromotionState.Rejected && string.IsNullOrWhiteSpace(body.Notes))
        {
            return Results.BadRequest("notes are required when rejecting a promotion.");
        }

        lock (state.Sync)
        {
            if (FindTemplate(workspaceId, template) is not { } found)
            {
                return Results.NotFound($"Template '{template}' was not found.");
            }

            var index = found.Promotions.FindIndex(p => p.PromotionId == promotionId);
            if (index < 0)
            {
                return Results.NotFound($"Promotion {promotionId:D} was not found for template '{found.Name}'.");
            }

            var promotion = found.Promotions[index];
            if (promotion.State != WorkspaceTemplatePromotionState.Pending)
            {
                return Results.Conflict($"Promotion {promotionId:D} is already {promotion.State}.");
            }

            var now = DateTimeOffset.UtcNow;
            var notes = string.IsNullOrWhiteSpace(body.Notes) ? null : body.Notes.Trim();
            promotion = promotion with { State = decision, DecidedBy = body.Reviewer.Trim(), DecisionAt = now, DecisionNotes = notes! };
            found.Promotions[index] = promotion;
            if (decision == WorkspaceTemplatePromotionState.Approved)
            {
                found.Versions.Add(new TemplateLifecycleVersionSnapshotDto(
                    promotion.VersionId, promotion.TargetStage, now, promotion.DecidedBy, notes ?? promotion.Justification, promotion.Manifest));
            }

            return Results.Ok(promotion);
        }
    }

    private static TemplateDashboardAdoptionSummaryDto Sum(IReadOnlyCollection<SeedTemplateInstallation> installs) => new(
        installs.Count(i => i.Succeeded), installs.Count(i => !i.Succeeded),
        installs.Sum(i => i.TasksCreated), installs.Sum(i => i.TasksCompleted));

    private static SeedTemplate? FindTemplate(Guid workspaceId, string name) =>
        _templates.FirstOrDefault(t => t.WorkspaceId == workspaceId && SameName(t.Name, name));

    private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
