namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents command line options for the agent harness command.
/// </summary>
public sealed class AgentHarnessCliOptions
{
    /// <summary>
    /// Gets or sets the scenario identifier to execute.
    /// </summary>
    public string? Scenario { get; set; }

    /// <summary>
    /// Gets or sets the output directory override.
    /// </summary>
    public string? OutputDirectory { get; set; }

    /// <summary>
    /// Gets or sets the manifest path override.
    /// </summary>
    public string? ManifestPath { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the run is forced.
    /// </summary>
    public bool Force { get; set; }
}
