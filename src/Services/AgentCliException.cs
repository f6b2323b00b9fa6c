namespace WelsaTo.Cli.Services;

/// <summary>
/// Base exception type for WelsaTo CLI failures that should be surfaced to the user.
/// </summary>
public class AgentCliException : Exception
{
    /// <summary>
    /// Base of the CLI's user-facing failures; the handler maps its subclasses to distinct exit
    /// codes.
    /// </summary>
    public AgentCliException()
    {
    }

    public AgentCliException(string message)
        : base(message)
    {
    }

    public AgentCliException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
