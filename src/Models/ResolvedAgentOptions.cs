/*
 * Carries settled option values for the agent init, harness and memory-telemetry commands. Strings
 * where a value is expected default to empty rather than null, and the nullable members can be
 * left absent.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

public sealed class ResolvedAgentInitOptions
{
    /// <summary>
    /// Name can only be set while the object is built, whereas the other init fields can still be
    /// changed afterwards.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    public string PackageName { get; set; } = string.Empty;

    public string ClassName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Language { get; set; } = "typescript";

    public string? Author { get; set; }

    public string? RepositoryUrl { get; set; }

    public string OutputDirectory { get; set; } = string.Empty;

    public bool Force { get; set; }
}

public sealed class ResolvedAgentHarnessOptions
{
    public string? ManifestPath { get; set; }

    /// <summary>
    /// Scenario is init-only here, while the manifest path, output directory and Force flag stay
    /// settable.
    /// </summary>
    public string Scenario { get; init; } = string.Empty;

    public string OutputDirectory { get; set; } = string.Empty;

    public bool Force { get; set; }
}

/// <summary>
/// Being a record, two instances with equal values compare equal; Command and WorkspaceId must be
/// supplied at initialization.
/// </summary>
public sealed record ResolvedAgentMemoryTelemetryOptions
{
    public required AgentMemoryTelemetryCommand Command { get; init; }

    public required Guid WorkspaceId { get; init; }

    public Uri ApiBaseUri { get; init; } = new("https://localhost:5001");

    public string AccessToken { get; init; } = string.Empty;

    public string? AgentId { get; init; }

    public string? Tag { get; init; }

    public string? Search { get; init; }

    /// <summary>
    /// Nullable, so an unset limit stays distinct from zero.
    /// </summary>
    public int? Limit { get; init; }

    public AgentMemoryTelemetryOutputFormat OutputFormat { get; init; } = AgentMemoryTelemetryOutputFormat.Table;
}
