using WelsaTo.Core.Enums;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Raw command-line values; every field except Command is optional and may be null until resolved.
/// Hours is null when no hour window was given on the command line.
/// </summary>
public sealed record IntegrationIncidentsCliOptions(
    IntegrationIncidentsCommand Command,
    Guid? WorkspaceId,
    string? ApiBaseUrl,
    string? AccessToken,
    ProjectSystemType? Provider,
    string? ProjectKey,
    int? Hours,
    string? OutputFormat,
    string? FilePath);
