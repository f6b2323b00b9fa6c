namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents validation failures produced before submitting an OpenMCP registry command.
/// </summary>
public sealed class McpAgentsCliValidationException : McpAgentsCliException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="McpAgentsCliValidationException"/> class.
    /// </summary>
    /// <param name="message">The validation message.</param>
    public McpAgentsCliValidationException(string message)
        : base(message)
    {
    }
}
