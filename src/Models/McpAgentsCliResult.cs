/*
 * Init-only result record for a CLI command: a required exit code, agent descriptors, resolved
 * options and optional error text.
 */
using WelsaTo.Agents.Models;

namespace WelsaTo.Cli.Models;

public sealed record McpAgentsCliResult
{
    public required int ExitCode { get; init; }

    public IReadOnlyList<OpenMcpAgentDescriptor> Agents { get; init; }

    public ResolvedMcpAgentsOptions? ResolvedOptions { get; init; }

    public string? ErrorMessage { get; init; }

    public string? ErrorDetail { get; init; }
}
