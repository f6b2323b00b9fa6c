using WelsaTo.Core.Enums;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Raw command-line values; every field except Command is optional and may be null until resolved.
/// </summary>
public sealed record IntegrationIncidentsCliOptions
{
    public IntegrationIncidentsCommand Command { get; init; }
    public Guid? WorkspaceId { get; init; }
    public string? ApiBaseUrl { get; init; }
    public string? AccessToken { get; init; }
    public ProjectSystemType? Provider { get; init; }
    public string? ProjectKey { get; init; }
    /// <summary>
    /// Null means no hour window was given on the command line.
    /// </summary>
    public int? Hours { get; init; }
    public string? OutputFormat { get; init; }
    public string? FilePath { get; init; }
}
