/*
 * Immutable outcome carrying an exit code plus optional resolved options, telemetry, records and
 * error text.
 */
namespace WelsaTo.Cli.Models;

public sealed record AgentMemoryTelemetryCliResult
{
    /// <summary>
    /// Defaults to 0 when no initializer sets it, while every other member defaults to null.
    /// </summary>
    public int ExitCode { get; init; }

    public ResolvedAgentMemoryTelemetryOptions? ResolvedOptions { get; init; }

    public AgentMemoryTelemetryResponseDto? Telemetry { get; init; }

    public IReadOnlyList<AgentMemoryRecordDto>? Records { get; init; }

    public string? ErrorMessage { get; init; }

    public string? ErrorDetail { get; init; }
}
