namespace WelsaTo.Cli.Services;

/// <summary>
/// Base exception for OpenMCP registry CLI commands.
/// </summary>
public class McpAgentsCliException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="McpAgentsCliException"/> class.
    /// </summary>
    public McpAgentsCliException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="McpAgentsCliException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    public McpAgentsCliException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="McpAgentsCliException"/> class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    /// <param name="innerException">The inner exception.</param>
    public McpAgentsCliException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
