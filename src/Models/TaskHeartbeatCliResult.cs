/*
 * Holds the outcome of a heartbeat run: an exit code plus any resolved options, heartbeat
 * snapshot, error message or error detail.
 */
using WelsaTo.Tasks.ContextSync;

namespace WelsaTo.Cli.Models;

public sealed record TaskHeartbeatCliResult
{
    public int ExitCode { get; init; }

    public ResolvedTaskHeartbeatOptions? ResolvedOptions { get; init; }

    public TaskContextHeartbeatSnapshot? Snapshot { get; init; }

    public string? ErrorMessage { get; init; }

    public string? ErrorDetail { get; init; }
}
