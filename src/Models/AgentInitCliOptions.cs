namespace WelsaTo.Cli.Models;

/// <summary>
/// Defines options for initializing a new agent project, including name, description, output location, author,
/// repository and language settings.
/// </summary>
/// <remarks>
/// Use this class to configure the initial setup of an agent, such as specifying the agent's name, the output
/// directory and the programming language of the scaffolded code. All properties are optional.
/// </remarks>
public sealed class AgentInitCliOptions
{
	/// <summary>
	/// Gets the language of the generated project, the only one supported.
	/// </summary>
	public const string DefaultLanguage = "typescript";

	/// <summary>
	/// Gets or sets the unique name or identifier associated with the agent.
	/// </summary>
	public string? Name { get; set; }

	/// <summary>
	/// Gets or sets the description of the agent.
	/// </summary>
	public string? Description { get; set; }

	/// <summary>
	/// Gets or sets the directory path where output files will be written.
	/// </summary>
	public string? OutputDirectory { get; set; }

	/// <summary>
	/// Gets or sets the author of the agent.
	/// </summary>
	public string? Author { get; set; }

	/// <summary>
	/// Gets or sets the repository URL associated with the agent.
	/// </summary>
	public string? RepositoryUrl { get; set; }

	/// <summary>
/// Gets or sets the programming language to use for generating code output for the agent.
/// </summary>
	public string? Language { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether to force the operation.
	/// </summary>
	public bool Force { get; set; }
}
