/*
 * Immutable record of the settled inputs for a clarifier command: six required values must be set
 * at construction, while an execution id and three payloads stay optional.
 */
namespace WelsaTo.Cli.Models;

public sealed record ResolvedClarifierOptions
{
    public required ClarifierCommand Command { get; init; }

    public required Guid WorkspaceId { get; init; }

    public required Guid TaskId { get; init; }

    public required Uri ApiBaseUri { get; init; }

    public required string AccessToken { get; init; }

    public required ClarifierOutputFormat OutputFormat { get; init; }

    /// <summary>
    /// Nullable, so it may be left unset; nothing here ties which optional values must go with
    /// which Command.
    /// </summary>
    public Guid? TaskExecutionId { get; init; }

    public ClarifierStartPayload? StartPayload { get; init; }

    public ClarifierResponsePayload? ResponsePayload { get; init; }

    public ClarifierResolutionPayload? ResolutionPayload { get; init; }
}
