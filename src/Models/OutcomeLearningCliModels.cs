/*
 * Inputs for an outcome learning command, all optional, plus a positional record bundling
 * workspace, API base URI and token.
 */
namespace WelsaTo.Cli.Models;

public sealed record OutcomeLearningCliOptions
{
    public OutcomeLearningCommand Command { get; init; }

    public Guid? WorkspaceId { get; init; }

    public Guid? ProposalId { get; init; }

    public string? Status { get; init; }

    public string? Reason { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    public string? OutputFormat { get; init; }
}

/// <summary>
/// Unlike the options, every member here is non-nullable, so values must be resolved before
/// construction.
/// </summary>
public sealed record OutcomeLearningApiContext(
    Guid WorkspaceId,
    Uri ApiBaseUri,
    string AccessToken);
