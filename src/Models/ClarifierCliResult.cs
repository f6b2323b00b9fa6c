/*
 * Result of one clarifier CLI run: a required exit code, plus state, resolved options or error
 * text when set.
 */
using WelsaTo.Core.Models;

namespace WelsaTo.Cli.Models;

public sealed record ClarifierCliResult
{
    public required int ExitCode { get; init; }

    public ClarifierStateDto? State { get; init; }

    public ResolvedClarifierOptions? ResolvedOptions { get; init; }

    public string? ErrorMessage { get; init; }

    public string? ErrorDetail { get; init; }
}
