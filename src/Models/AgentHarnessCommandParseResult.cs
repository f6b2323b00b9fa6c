namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents the outcome of parsing command-line arguments for the agent harness CLI.
/// </summary>
public sealed class AgentHarnessCommandParseResult
{
	/// <summary>
	/// The private constructor forces creation through Success or Failure, so IsSuccess always
	/// agrees with which of Options or ErrorMessage is populated.
	/// </summary>
	private AgentHarnessCommandParseResult()
	{
	}

	/// <summary>
	/// Gets a value indicating whether the operation completed successfully.
	/// </summary>
	/// <remarks>
	/// Check this property to determine if an operation has succeeded before proceeding with further actions. If
	/// <see langword="false"/>, the operation may have failed or produced an incomplete result.
	/// </remarks>
	public bool IsSuccess { get; private set; }

	/// <summary>
	/// Gets the parsed agent harness options.
	/// </summary>
	public AgentHarnessCliOptions? Options { get; private set; }

	/// <summary>
	/// Gets the error message associated with a failed parse.
	/// </summary>
	public string? ErrorMessage { get; private set; }

	/// <summary>
	/// Gets a value indicating whether the usage information should be displayed.
	/// </summary>
	/// <remarks>
	/// Use this property to determine if the application should present usage details to the user, such as after an
	/// error occurs or when the usage command is invoked.
	/// </remarks>
	public bool ShowUsage { get; private set; }

	/// <summary>
/// Creates a successful command parse result that wraps the provided Agent Harness options.
/// </summary>
/// <remarks>Use this method when constructing a successful parse result.</remarks>
/// <param name="options">The Agent Harness CLI options to include in the result. Cannot be null.</param>
/// <returns>An AgentHarnessCommandParseResult instance representing a successful command parse with the specified options.</returns>
	public static AgentHarnessCommandParseResult Success(AgentHarnessCliOptions options)
	{
		// A success result must carry options. Rejecting null here means callers may read Options
		// after checking IsSuccess without a further null test.
		ArgumentNullException.ThrowIfNull(options);

		// ShowUsage keeps its default of false, so a successful parse never asks for usage output.
		return new AgentHarnessCommandParseResult
		{
			IsSuccess = true,
			Options = options
		};
	}

	/// <summary>
/// Creates a failed parsing result containing an error message and a flag indicating whether usage information should be shown.
/// </summary>
/// <remarks>
/// Use this method when parsing input or configuration fails. Provide a clear error message and set showUsage to <see
/// langword="true"/> to indicate that the caller should display usage instructions to resolve the issue.
/// </remarks>
/// <param name="message">The error message describing the reason for the parsing failure.</param>
/// <param name="showUsage">A value indicating whether usage information should be displayed to the user. Set to <see langword="true"/> to
/// show usage instructions; otherwise, <see langword="false"/>.</param>
/// <returns>An AgentHarnessCommandParseResult instance representing the failed parsing attempt with the specified error
/// information.</returns>
	public static AgentHarnessCommandParseResult Failure(string message, bool showUsage)
	{
		// Options stays null on failure. Message is not null-checked, so a null message yields a
		// failure with a null ErrorMessage.
		return new AgentHarnessCommandParseResult
		{
			IsSuccess = false,
			ErrorMessage = message,
			ShowUsage = showUsage
		};
	}
}
