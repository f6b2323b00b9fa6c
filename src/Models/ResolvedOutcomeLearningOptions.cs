/*
 * Immutable record of settings for an outcome learning command; no member is required, so each one
 * falls back to a default when omitted.
 */
namespace WelsaTo.Cli.Models;

public sealed record ResolvedOutcomeLearningOptions
{
    public OutcomeLearningCommand Command { get; init; }
    public Guid WorkspaceId { get; init; } = Guid.Empty;
    /// <summary>
    /// Defaults to a local HTTPS address on port 5001 when no base URI is given.
    /// </summary>
    public Uri ApiBaseUri { get; init; } = new("https://localhost:5001");
    public string AccessToken { get; init; } = string.Empty;
    public OutcomeLearningOutputFormat OutputFormat { get; init; }
    public Guid? ProposalId { get; init; }
    public string? Status { get; init; }
    public string? Reason { get; init; }
}
