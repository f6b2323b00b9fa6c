namespace WelsaTo.Agents.Models;

/// <summary>
/// An agent as listed by the OpenMCP registry; RepositoryTypes stays null when the registry sends none.
/// </summary>
public sealed class OpenMcpAgentDescriptor
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public IReadOnlyList<string> Capabilities { get; set; } = [];

    public IReadOnlyList<string>? RepositoryTypes { get; set; }
}
