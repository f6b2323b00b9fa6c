// Stand-in for the WelsaTo API server: marketplace listing reviews and listing execution settings,
// the OpenMCP agent registry, and integration incidents with their summary and CSV export.
using System.Globalization;
using System.Text;
using WelsaTo.Agents.Models;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Enums;
using WelsaTo.Core.Marketplace;

namespace WelsaTo.Api.Stub;

public sealed record SeedListing(Guid TenantId, string Id, string Name, string Slug, string[] Runtimes, MarketplaceAgentExecution? Execution);

public sealed record SeedReviewer(Guid SubjectId, string Email);

public sealed record SeedIntegrationIncident(Guid WorkspaceId, string Provider, string ProjectKey, string Kind, double HoursAgo, string Detail);

public static class MarketplaceRoutes
{
    private const string Pending = "Pending";

    private sealed record Incident(Guid WorkspaceId, ProjectSystemType Provider, string ProjectKey, string Kind, DateTimeOffset OccurredAtUtc, string Detail);

    private static List<MarketplaceListingReviewCliDto> _reviews = [];
    private static List<SeedReviewer> _reviewers = [];
    private static List<SeedListing> _listings = [];
    private static List<OpenMcpAgentDescriptor> _agents = [];
    private static List<Incident> _incidents = [];

    public static void MapMarketplaceRoutes(this WebApplication app, StubState state)
    {
        _reviews = state.Section<List<MarketplaceListingReviewCliDto>>("marketplaceReviews") ?? [];
        _reviewers = state.Section<List<SeedReviewer>>("marketplaceReviewers") ?? [];
        _listings = state.Section<List<SeedListing>>("marketplaceListings") ?? [];
        _agents = state.Section<List<OpenMcpAgentDescriptor>>("mcpAgents") ?? [];
        // Seeded incidents are placed relative to the start of the stand-in, so hour windows keep working.
        var started = DateTimeOffset.UtcNow;
        _incidents = (state.Section<List<SeedIntegrationIncident>>("integrationIncidents") ?? [])
            .Select(i => new Incident(i.WorkspaceId, Enum.Parse<ProjectSystemType>(i.Provider), i.ProjectKey, i.Kind, started.AddHours(-i.HoursAgo), i.Detail))
            .ToList();

        app.MapGet("/api/admin/marketplace/reviews", (string? status, HttpContext http) =>
        {
            if (RequireAdmin(http) is { } denied)
            {
                return denied;
            }

            string[] known = [Pending, "Approved", "ChangesRequested", "Rejected"];
            if (status is not null && !known.Contains(status, StringComparer.OrdinalIgnoreCase))
            {
                return Text(400, $"Status '{status}' is not known. Use {string.Join(", ", known)}.");
            }

            lock (state.Sync)
            {
                return Results.Ok(_reviews
                    .Where(r => status is null || string.Equals(r.Status, status, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => r.SubmittedAtUtc)
                    .ToList());
            }
        });

        app.MapGet("/api/admin/marketplace/reviews/{reviewId:guid}", (Guid reviewId, HttpContext http) =>
        {
            if (RequireAdmin(http) is { } denied)
            {
                return denied;
            }

            lock (state.Sync)
            {
                return _reviews.FirstOrDefault(r => r.Id == reviewId) is { } review
                    ? Results.Ok(review)
                    : Text(404, $"Marketplace review {reviewId:D} was not found.");
            }
        });

        // Only a pending review can be decided; a request for changes must say what to change.
        app.MapPost("/api/admin/marketplace/reviews/{reviewId:guid}/{action}", (Guid reviewId, string action, MarketplaceReviewDecisionPayload body, HttpContext http) =>
        {
            var status = action switch
            {
                "approve" => "Approved",
                "request-changes" => "ChangesRequested",
                "reject" => "Rejected",
                _ => null
            };
            if (status is null)
            {
                return Results.NotFound();
            }

            if (RequireAdmin(http) is { } denied)
            {
                return denied;
            }

            var notes = string.IsNullOrWhiteSpace(body.Notes) ? null : body.Notes.Trim();
            if (status == "ChangesRequested" && notes is null)
            {
                return Text(400, "Notes are required when requesting changes.");
            }

            lock (state.Sync)
            {
                var index = _reviews.FindIndex(r => r.Id == reviewId);
                if (index < 0)
                {
                    return Text(404, $"Marketplace review {reviewId:D} was not found.");
                }

                var review = _reviews[index];
                if (!string.Equals(review.Status, Pending, StringComparison.OrdinalIgnoreCase))
                {
                    return Text(409, $"Marketplace review {reviewId:D} is already {review.Status}; only pending reviews can be decided.");
                }

                var now = DateTimeOffset.UtcNow;
                var decided = review with
                {
                    Status = status,
                    ReviewerNotes = notes,
                    ReviewerEmail = _reviewers.FirstOrDefault(r => r.SubjectId == http.Caller().SubjectId)?.Email,
                    UpdatedAtUtc = now,
                    ResolvedAtUtc = status == "ChangesRequested" ? null : now
                };
                _reviews[index] = decided;
                return Results.Ok(decided);
            }
        });

        // Replaces the listing's execution settings; the default runtime must be one the listing offers.
        app.MapPut("/api/publisher/tenants/{tenantId:guid}/marketplace/listings/{listingId}/execution", (Guid tenantId, string listingId, MarketplaceListingExecutionCliRequest body, HttpContext http) =>
        {
            if (http.Caller().WorkspaceId != tenantId)
            {
                return Text(403, $"The token does not belong to tenant {tenantId:D}.");
            }

            if (body.Execution is not { } execution)
            {
                return Text(400, "execution is required.");
            }

            lock (state.Sync)
            {
                var index = _listings.FindIndex(l => l.TenantId == tenantId && l.Id == listingId);
                if (index < 0)
                {
                    return Text(404, $"Listing '{listingId}' was not found for tenant {tenantId:D}.");
                }

                var listing = _listings[index];
                if (execution.DefaultRuntime is { } runtime && !listing.Runtimes.Contains(runtime))
                {
                    return Text(400, $"Runtime '{runtime}' is not offered by listing '{listingId}'. Use {string.Join(", ", listing.Runtimes)}.");
                }

                listing = listing with { Execution = execution };
                _listings[index] = listing;
                return Results.Ok(new MarketplaceListingExecutionCliDto { Id = listing.Id, Name = listing.Name, Slug = listing.Slug, Execution = execution });
            }
        });

        app.MapGet("/api/mcp/agents", () => Results.Ok(_agents));

        app.MapGet("/api/mcp/agents/by-capability", (string? capability) =>
            string.IsNullOrWhiteSpace(capability) ? Text(400, "capability is required.") : Results.Ok(Agents(capability, null)));

        app.MapGet("/api/mcp/agents/by-repository", (string? repositoryType) =>
            string.IsNullOrWhiteSpace(repositoryType) ? Text(400, "repositoryType is required.") : Results.Ok(Agents(null, repositoryType)));

        app.MapGet("/api/mcp/agents/match", (string? capability, string? repositoryType) =>
            string.IsNullOrWhiteSpace(capability) || string.IsNullOrWhiteSpace(repositoryType)
                ? Text(400, "capability and repositoryType are required.")
                : Results.Ok(Agents(capability, repositoryType)));

        app.MapGet("/api/admin/integration-incidents", (int? hours, string? provider, string? projectKey, HttpContext http) =>
        {
            if (Incidents(http, hours, provider, projectKey, out var incidents) is { } failed)
            {
                return failed;
            }

            return Results.Ok(new IntegrationIncidentSummaryCliDto
            {
                GuardrailDenials = incidents.Count(i => i.Kind == "guardrail-denial"),
                MissingScopeFailures = incidents.Count(i => i.Kind == "missing-scope"),
                ConfigurationExports = incidents.Count(i => i.Kind == "configuration-export"),
                ByProvider = Rows(incidents, i => i.Provider.ToString()),
                ByProject = Rows(incidents, i => i.ProjectKey)
            });
        });

        app.MapGet("/api/admin/integration-incidents/export", (int? hours, string? provider, string? projectKey, HttpContext http) =>
        {
            if (Incidents(http, hours, provider, projectKey, out var incidents) is { } failed)
            {
                return failed;
            }

            var csv = new StringBuilder("occurredAtUtc,provider,projectKey,kind,detail\n");
            foreach (var i in incidents)
            {
                csv.Append(CultureInfo.InvariantCulture, $"{i.OccurredAtUtc:yyyy-MM-ddTHH:mm:ssZ},{i.Provider},{Csv(i.ProjectKey)},{i.Kind},{Csv(i.Detail)}\n");
            }

            var slug = state.FindWorkspace(http.Caller().WorkspaceId)?.Slug ?? "workspace";
            return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"integration-incidents-{slug}-{hours}h.csv");
        });
    }

    private static IResult Text(int status, string message) => Results.Text(message, "text/plain", statusCode: status);

    private static IResult? RequireAdmin(HttpContext http) =>
        http.Caller().Roles.Contains("admin", StringComparer.OrdinalIgnoreCase) ? null : Text(403, "The admin role is required.");

    private static List<OpenMcpAgentDescriptor> Agents(string? capability, string? repositoryType) => _agents
        .Where(a => capability is null || a.Capabilities.Contains(capability, StringComparer.OrdinalIgnoreCase))
        .Where(a => repositoryType is null || a.RepositoryTypes?.Contains(repositoryType, StringComparer.OrdinalIgnoreCase) == true)
        .ToList();

    // The caller's workspace incidents of the last <hours> hours, narrowed to a provider and project key.
    private static IResult? Incidents(HttpContext http, int? hours, string? provider, string? projectKey, out List<Incident> incidents)
    {
        incidents = [];
        if (RequireAdmin(http) is { } denied)
        {
            return denied;
        }

        if (hours is not > 0)
        {
            return Text(400, "hours must be a positive number.");
        }

        ProjectSystemType? system = null;
        if (provider is not null)
        {
            if (!Enum.TryParse<ProjectSystemType>(provider, true, out var parsed) || !Enum.IsDefined(parsed) || int.TryParse(provider, out _))
            {
                return Text(400, $"Provider '{provider}' is not known. Use {string.Join(" or ", Enum.GetNames<ProjectSystemType>())}.");
            }

            system = parsed;
        }

        var since = DateTimeOffset.UtcNow.AddHours(-hours.Value);
        var workspaceId = http.Caller().WorkspaceId;
        incidents = _incidents
            .Where(i => i.WorkspaceId == workspaceId && i.OccurredAtUtc >= since)
            .Where(i => system is null || i.Provider == system)
            .Where(i => projectKey is null || string.Equals(i.ProjectKey, projectKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.OccurredAtUtc)
            .ToList();
        return null;
    }

    private static List<IntegrationIncidentSummaryRowCliDto> Rows(List<Incident> incidents, Func<Incident, string> key) => incidents
        .GroupBy(key)
        .OrderBy(g => g.Key, StringComparer.Ordinal)
        .Select(g => new IntegrationIncidentSummaryRowCliDto
        {
            Key = g.Key,
            GuardrailDenials = g.Count(i => i.Kind == "guardrail-denial"),
            MissingScopeFailures = g.Count(i => i.Kind == "missing-scope"),
            ConfigurationExports = g.Count(i => i.Kind == "configuration-export")
        })
        .ToList();

    private static string Csv(string value) =>
        value.IndexOfAny([',', '"', '\n']) >= 0 ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
}
