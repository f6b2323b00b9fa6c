namespace WelsaTo.Cli.Services;

/// <summary>
/// Raised when the generator cannot read or write required files.
/// </summary>
public sealed class AgentCliFileException : AgentCliException
{
    /// <summary>
    /// The inner exception is required so its message can be reported as detail.
    /// </summary>
    public AgentCliFileException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
