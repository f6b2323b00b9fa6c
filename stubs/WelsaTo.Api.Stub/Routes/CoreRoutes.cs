// Stand-in for the WelsaTo API server: auth context and workspace doctor routes.
using WelsaTo.Cli.Models;
using WelsaTo.Core.Rbac;

namespace WelsaTo.Api.Stub;

public static class CoreRoutes
{
    public static void MapCoreRoutes(this WebApplication app, StubState state)
    {
        var roleCatalog = RoleCatalog.CreateDefault();

        app.MapGet("/api/auth/context", (HttpContext http) =>
        {
            var caller = http.Caller();
            var workspace = state.FindWorkspace(caller.WorkspaceId);
            return Results.Ok(new AuthContextDto
            {
                WorkspaceId = caller.WorkspaceId,
                SubjectId = caller.SubjectId,
                Roles = caller.Roles,
                Permissions = roleCatalog.GetPermissions(caller.Roles),
                WorkspaceName = workspace?.Name,
                WorkspaceSlug = workspace?.Slug
            });
        });

        // Each check is computed from what the stand-in holds for the workspace.
        app.MapGet("/api/workspaces/{workspaceId:guid}/doctor", (Guid workspaceId, HttpContext http) =>
        {
            var workspace = state.FindWorkspace(workspaceId);
            if (workspace is null)
            {
                return Results.Text($"Workspace {workspaceId:D} was not found.", statusCode: StatusCodes.Status404NotFound);
            }

            var ownAccess = http.Caller().WorkspaceId == workspaceId;
            var administrators = state.Tokens.Count(t => t.WorkspaceId == workspaceId
                && t.Roles.Any(r => r.Equals("owner", StringComparison.OrdinalIgnoreCase) || r.Equals("admin", StringComparison.OrdinalIgnoreCase)));
            var profileComplete = !string.IsNullOrWhiteSpace(workspace.Name) && !string.IsNullOrWhiteSpace(workspace.Slug);
            var checks = new List<WorkspaceDoctorCheckCliDto>
            {
                new() { Name = "workspace-access", IsSuccess = ownAccess, Message = ownAccess ? "Token belongs to this workspace." : "Token belongs to another workspace." },
                new() { Name = "workspace-profile", IsSuccess = profileComplete, Message = profileComplete ? $"{workspace.Name} ({workspace.Slug})" : "Workspace name or slug is missing." },
                new() { Name = "administrators", IsSuccess = administrators > 0, Message = $"{administrators} administrator(s)." }
            };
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
