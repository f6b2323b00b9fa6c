/*
 * Immutable record of the settings for an integration-incidents command; the required members must
 * be set in an object initializer, while the others take their type defaults.
 */
using WelsaTo.Core.Enums;

namespace WelsaTo.Cli.Models;

public sealed record ResolvedIntegrationIncidentsOptions
{
    public required IntegrationIncidentsCommand Command { get; init; }
    public required Guid WorkspaceId { get; init; }
    public required Uri ApiBaseUri { get; init; }
    public required string AccessToken { get; init; }
    public ProjectSystemType? Provider { get; init; }
    public string? ProjectKey { get; init; }
    /// <summary>
    /// Hours stays 0 unless an initializer sets it, and nothing here enforces a positive range.
    /// </summary>
    public int Hours { get; init; }
    public IntegrationIncidentsOutputFormat OutputFormat { get; init; }
    public string? FilePath { get; init; }
}
