namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents the result of a command-line interface (CLI) operation that initializes an agent, including process status,
/// output messages, and the resolved options.
/// </summary>
/// <remarks>
/// Use this type to communicate the outcome of CLI agent initialization, including exit code, success or error
/// messages, diagnostic details, and the resolved options.
/// </remarks>
public sealed class AgentInitCliResult
{
	/// <summary>
	/// Gets the exit code that indicates the result of the operation.
	/// </summary>
	/// <remarks>
	/// Typically, an exit code of zero signifies successful completion, while any non-zero value indicates an
	/// error or failure condition. The specific meaning of non-zero codes may depend on the context of the
	/// operation.
	/// </remarks>
	public int ExitCode { get; init; }

	/// <summary>
	/// Gets or sets the message associated with the current operation or state.
	/// </summary>
	public string? Message { get; set; }

	/// <summary>
	/// Gets or sets the error message describing the reason for a failed operation.
	/// </summary>
	public string? ErrorMessage { get; set; }

	/// <summary>
	/// Gets or sets additional details about an error that occurred during the operation.
	/// </summary>
	public string? ErrorDetail { get; set; }

	/// <summary>
	/// Gets or sets the resolved options for agent initialization.
	/// </summary>
	public ResolvedAgentInitOptions? ResolvedOptions { get; set; }
}
