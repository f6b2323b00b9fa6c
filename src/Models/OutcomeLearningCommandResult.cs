/*
 * Holds what an outcome-learning command produced: an exit code, optional messages and error
 * detail, and optional proposal data or resolved options, all assignable only when the object is
 * created.
 */
namespace WelsaTo.Cli.Models;

public sealed class OutcomeLearningCommandResult
{
    public int ExitCode { get; init; }
    public string? Message { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorDetail { get; init; }
    public IReadOnlyList<OutcomeLearningProposalCliDto>? Proposals { get; init; }
    public OutcomeLearningProposalCliDto? UpdatedProposal { get; init; }
    public ResolvedOutcomeLearningOptions? ResolvedOptions { get; init; }
}
