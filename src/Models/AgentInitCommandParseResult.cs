namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents the outcome of parsing command-line arguments for the 'agent init' command.
/// </summary>
/// <remarks>
/// Use this class to determine whether argument parsing succeeded, obtain the parsed options, and retrieve error
/// information if parsing failed. The result also indicates if usage information should be displayed to the user,
/// supporting scenarios typically found in command-line interface processing.
/// </remarks>
public sealed class AgentInitCommandParseResult
{
	/// <summary>
	/// The private constructor limits construction to the Success and Failure factories, which
	/// keeps IsSuccess, Options and ErrorMessage mutually consistent.
	/// </summary>
	private AgentInitCommandParseResult()
	{
	}

	/// <summary>
	/// Gets a value indicating whether the operation completed successfully.
	/// </summary>
	/// <remarks>
	/// Check this property to determine if an operation has succeeded before proceeding with further actions. If
	/// <see langword="false"/>, review related error information to understand the reason for failure.
	/// </remarks>
	public bool IsSuccess { get; private set; }

	/// <summary>
	/// Gets the parsed agent initialization options.
	/// </summary>
	public AgentInitCliOptions? Options { get; private set; }

	/// <summary>
	/// Gets the error message associated with the most recent operation, if an error occurred.
	/// </summary>
	public string? ErrorMessage { get; private set; }

	/// <summary>
	/// Indicates whether usage information should be shown to the user.
	/// </summary>
	/// <remarks>
	/// Use this property to determine if the application should present usage details, such as after an error or
	/// when the user requests help. This can be helpful for guiding users through correct command-line usage.
	/// </remarks>
	public bool ShowUsage { get; private set; }

	/// <summary>
/// Creates a successful result from agent initialization options.
/// </summary>
/// <param name="options">Agent initialization options. Cannot be null.</param>
/// <returns>An AgentInitCommandParseResult representing a successful parse with the provided options.</returns>
	public static AgentInitCommandParseResult Success(AgentInitCliOptions options)
	{
		// Throws ArgumentNullException on null, so a successful result always has non-null Options
		// that callers can use straight after checking IsSuccess.
		ArgumentNullException.ThrowIfNull(options);

		// ErrorMessage stays null and ShowUsage stays false on the success path.
		return new AgentInitCommandParseResult
		{
			IsSuccess = true,
			Options = options
		};
	}

	/// <summary>
/// Creates a failure result for command parsing.
/// </summary>
/// <remarks>
/// Use this method to indicate that command parsing has failed, providing a clear error message and optionally requesting usage information to be displayed.
/// </remarks>
/// <param name="message">The error message describing the reason for the parsing failure. This message should be user-friendly.</param>
/// <param name="showUsage">A boolean indicating whether to display usage information to the user after the failure.</param>
/// <returns>An AgentInitCommandParseResult representing the failed parsing operation with the specified error message and usage display preference.</returns>
	public static AgentInitCommandParseResult Failure(string message, bool showUsage)
	{
		// Options stays null here. The message is stored as given, with no null or empty check, so
		// callers should not assume ErrorMessage is non-empty on failure.
		return new AgentInitCommandParseResult
		{
			IsSuccess = false,
			ErrorMessage = message,
			ShowUsage = showUsage
		};
	}
}
