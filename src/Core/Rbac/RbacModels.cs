namespace WelsaTo.Core.Rbac;

public sealed class RbacTokenOptions
{
    public string SigningKey { get; set; } = string.Empty;
    public string? Issuer { get; set; }
    public string? Audience { get; set; }
    public int LifetimeMinutes { get; set; } = 60;
}

public sealed record WorkspaceAccessTokenRequest(Guid WorkspaceId, Guid SubjectId, IReadOnlyCollection<string> Roles);

/// <summary>
/// The workspace roles the platform knows and the permissions each grants.
/// </summary>
public sealed class RoleCatalog
{
    private readonly Dictionary<string, string[]> _permissionsByRole;

    public RoleCatalog(IDictionary<string, string[]> permissionsByRole)
    {
        _permissionsByRole = new Dictionary<string, string[]>(permissionsByRole, StringComparer.OrdinalIgnoreCase);
    }

    public static RoleCatalog CreateDefault() => new(new Dictionary<string, string[]>
    {
        ["owner"] = ["workspace.read", "workspace.write", "workspace.admin", "members.manage"],
        ["admin"] = ["workspace.read", "workspace.write", "workspace.admin"],
        ["member"] = ["workspace.read", "workspace.write"],
        ["viewer"] = ["workspace.read"],
    });

    /// <summary>
    /// The distinct permissions of the given roles; roles the catalog does not know grant none.
    /// </summary>
    public IReadOnlyList<string> GetPermissions(IEnumerable<string> roles) => roles
        .SelectMany(role => _permissionsByRole.TryGetValue(role, out var permissions) ? permissions : [])
        .Distinct(StringComparer.Ordinal)
        .ToArray();
}
