/*
 * Settings for an ensemble invocation; only WorkspaceId is init-only, and every reference property
 * starts non-null.
 */
using WelsaTo.Core.Ensembles;

namespace WelsaTo.Cli.Models;

public sealed class ResolvedEnsembleInvocationOptions
{
    public Guid WorkspaceId { get; init; }

    public Uri ApiBaseUri { get; set; } = new Uri("https://localhost");

    public string AccessToken { get; set; } = string.Empty;

    public string RequestFilePath { get; set; } = string.Empty;

    /// <summary>
    /// Starts as a new, empty request that callers can fill in or replace.
    /// </summary>
    public AgentEnsembleInvocationRequest Request { get; set; } = new AgentEnsembleInvocationRequest();

    public EnsembleInvocationOutputFormat OutputFormat { get; set; }
}
