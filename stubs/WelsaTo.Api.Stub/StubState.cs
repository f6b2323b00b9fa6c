// Stand-in for the WelsaTo API server: its in-memory state, loaded from the seed file at start.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelsaTo.Api.Stub;

/// <summary>The authenticated caller of a request.</summary>
public sealed record Caller(Guid WorkspaceId, Guid SubjectId, IReadOnlyList<string> Roles);

public sealed record SeedWorkspace(Guid Id, string Name, string Slug);

public sealed record SeedToken(string Token, Guid WorkspaceId, Guid SubjectId, string[] Roles);

/// <summary>
/// Everything the stand-in knows. Each family's routes read their own section of the seed;
/// writes change the objects held here, under <see cref="Sync"/>.
/// </summary>
public sealed class StubState
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public object Sync { get; } = new();

    public JsonObject Seed { get; }

    public List<SeedWorkspace> Workspaces { get; }

    public List<SeedToken> Tokens { get; }

    private StubState(JsonObject seed)
    {
        Seed = seed;
        Workspaces = Section<List<SeedWorkspace>>("workspaces") ?? [];
        Tokens = Section<List<SeedToken>>("tokens") ?? [];
    }

    public static StubState Load(string path) => new(JsonNode.Parse(File.ReadAllText(path))!.AsObject());

    /// <summary>A copy of one top-level section of the seed, read with the web defaults.</summary>
    public T? Section<T>(string name) => Seed[name] is { } node ? node.Deserialize<T>(Json) : default;

    public Caller? FindCaller(string token) => Tokens.FirstOrDefault(t => t.Token == token) is { } seed
        ? new Caller(seed.WorkspaceId, seed.SubjectId, seed.Roles)
        : null;

    public SeedWorkspace? FindWorkspace(Guid id) => Workspaces.FirstOrDefault(w => w.Id == id);

    /// <summary>404 for an unknown workspace, 403 when the caller's token belongs to another; null when allowed.</summary>
    public IResult? CheckWorkspace(HttpContext http, Guid workspaceId)
    {
        if (FindWorkspace(workspaceId) is null)
        {
            return Results.NotFound($"Workspace {workspaceId:D} was not found.");
        }

        return http.Caller().WorkspaceId == workspaceId ? null : Results.Json("The token does not belong to this workspace.", statusCode: StatusCodes.Status403Forbidden);
    }
}

public static class HttpContextExtensions
{
    public static Caller Caller(this HttpContext context) => (Caller)context.Items[nameof(Stub.Caller)]!;
}
