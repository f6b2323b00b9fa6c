namespace WelsaTo.Cli.Models;

/// <summary>
/// Validated and defaulted options for the <c>templates dashboard …</c> family.
/// </summary>
public sealed record ResolvedTemplateDashboardOptions
{
    /// <summary>
    /// Not given an initializer, so an unset Command takes the enum's zero value rather than
    /// failing.
    /// </summary>
    public TemplateDashboardCommand Command { get; init; }
    public Guid WorkspaceId { get; init; } = Guid.Empty;
    /// <summary>
    /// A record built without setting this points at a local development address, not a real
    /// service.
    /// </summary>
    public Uri ApiBaseUri { get; init; } = new("https://localhost:5001");
    public string AccessToken { get; init; } = string.Empty;
    public TemplateDashboardOutputFormat OutputFormat { get; init; }
    public string? TeamFilter { get; init; }
}
