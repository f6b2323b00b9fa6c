using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents the outcome of executing the <c>agent harness</c> CLI command.
/// </summary>
/// <remarks>
/// This type is used to communicate the result of harness generation back to command handling and automated tooling.
/// It aggregates the process exit code, a human-readable message, optional error details, resolved options, and a
/// list of generated files. Instances are suitable for serialization.
/// </remarks>
public sealed record AgentHarnessCliResult
{
	/// <summary>
	/// Gets the exit code of the command.
	/// </summary>
	[JsonPropertyName("exitCode")]
	[JsonProperty("exitCode")]
	public int ExitCode { get; init; }

	/// <summary>
	/// Gets or initializes the error message describing why the command failed.
	/// </summary>
	[JsonPropertyName("errorMessage")]
	[JsonProperty("errorMessage")]
	public string? ErrorMessage { get; init; }
	/// <summary>
	/// Optional extra context for ErrorMessage. Both the System.Text.Json and Newtonsoft attributes
	/// carry the same name, so output from either serializer matches.
	/// </summary>
	[JsonPropertyName("errorDetail")]
	[JsonProperty("errorDetail")]
	public string? ErrorDetail { get; init; }
	/// <summary>
	/// The options the command ended up using. May be null when the command fails before options
	/// are resolved.
	/// </summary>
	[JsonPropertyName("resolvedOptions")]
	[JsonProperty("resolvedOptions")]
	public ResolvedAgentHarnessOptions? ResolvedOptions { get; init; }
	/// <summary>
	/// The human-readable outcome text, kept separate from ErrorMessage.
	/// </summary>
	[JsonPropertyName("message")]
	[JsonProperty("message")]
	public string? Message { get; init; }
	/// <summary>
	/// Defaults to an empty array, so consumers can enumerate without a null check when no files
	/// were written.
	/// </summary>
	[JsonPropertyName("generatedFiles")]
	[JsonProperty("generatedFiles")]
	public IReadOnlyList<string> GeneratedFiles { get; init; } = Array.Empty<string>();
}
