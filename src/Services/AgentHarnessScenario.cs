namespace WelsaTo.Cli.Services;

/// <summary>
/// Describes a blueprint for an agent harness scenario.
/// </summary>
/// <param name="Name">Normalized scenario name.</param>
/// <param name="Description">Human-readable summary of the scenario.</param>
/// <param name="TaskPayload">JSON payload representing the task contract.</param>
/// <param name="SharedContext">JSON payload representing shared memory context.</param>
/// <param name="ScoringMetadata">JSON payload describing success criteria and evaluation hints.</param>
/// <param name="ResponseTemplate">JSON template for submitting responses.</param>
/// <param name="ManifestTemplate">JSON template for registering the agent.</param>
/// <param name="AdditionalFiles">Optional supplementary files that should be emitted alongside the core scenario artifacts.</param>
public sealed record AgentHarnessScenario(
    string Name,
    string Description,
    string TaskPayload,
    string SharedContext,
    string ScoringMetadata,
    string ResponseTemplate,
    string ManifestTemplate,
    IReadOnlyDictionary<string, string> AdditionalFiles);
