/*
 * Immutable telemetry summary of record counts, hit rate and median retrieval and persistence
 * latencies in milliseconds.
 */
namespace WelsaTo.Cli.Models;

public sealed record AgentMemoryTelemetryResponseDto(
    int TotalRecords,
    int ActiveRecords,
    double HitRate,
    double MedianRetrievalLatencyMilliseconds,
    double MedianPersistenceLatencyMilliseconds)
{
    /// <summary>
    /// One shared all-zero instance, returned by the getter on every access.
    /// </summary>
    public static AgentMemoryTelemetryResponseDto Empty { get; } = new(
        TotalRecords: 0,
        ActiveRecords: 0,
        HitRate: 0,
        MedianRetrievalLatencyMilliseconds: 0,
        MedianPersistenceLatencyMilliseconds: 0);
}
