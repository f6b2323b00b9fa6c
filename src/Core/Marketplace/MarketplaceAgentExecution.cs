namespace WelsaTo.Core.Marketplace;

/// <summary>
/// Execution settings of a marketplace listing: whether its agent runs in a container, the default
/// runtime and free-form sandbox notes.
/// </summary>
public sealed class MarketplaceAgentExecution
{
    public bool Containerized { get; set; }

    public string? DefaultRuntime { get; set; }

    public string? SandboxNotes { get; set; }
}
