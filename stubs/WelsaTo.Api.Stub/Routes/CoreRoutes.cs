// Stand-in for the WelsaTo API server: auth context and workspace doctor routes.
using WelsaTo.Cli.Models;

namespace WelsaTo.Api.Stub;

public static class CoreRoutes
{
    public static void MapCoreRoutes(this WebApplication app, StubState state)
    {
        var doctorChecks = state.Section<Dictionary<Guid, List<WorkspaceDoctorCheckCliDto>>>("doctorChecks") ?? [];

        app.MapGet("/api/auth/context", (HttpContext http) =>
        {
            var caller = http.Caller();
            var workspace = state.FindWorkspace(caller.WorkspaceId);
            return Results.Ok(new AuthContextDto
            {
                WorkspaceId = caller.WorkspaceId,
                SubjectId = caller.SubjectId,
                Roles = caller.Roles,
                Permissions = caller.Permissions,
                WorkspaceName = workspace?.Name,
                WorkspaceSlug = workspace?.Slug
            });
        });

        // The report is computed from the workspace's seeded checks plus the caller's own access.
        app.MapGet("/api/workspaces/{workspaceId:guid}/doctor", (Guid workspaceId, HttpContext http) =>
        {
            if (state.FindWorkspace(workspaceId) is null)
            {
                return Results.NotFound($"Workspace {workspaceId:D} was not found.");
            }

            var caller = http.Caller();
            var access = new WorkspaceDoctorCheckCliDto
            {
                Name = "workspace-access",
                IsSuccess = caller.WorkspaceId == workspaceId,
                Message = caller.WorkspaceId == workspaceId ? "Token belongs to this workspace." : "Token belongs to another workspace."
            };
            var checks = new[] { access }.Concat(doctorChecks.GetValueOrDefault(workspaceId) ?? []).ToList();
            return Results.Ok(new WorkspaceDoctorResultCliDto
            {
                WorkspaceId = workspaceId,
                Timestamp = DateTimeOffset.UtcNow,
                Checks = checks,
                IsSuccess = checks.All(c => c.IsSuccess)
            });
        });
    }
}
