namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents user-facing problems with CLI inputs.
/// </summary>
public sealed class AgentCliValidationException : AgentCliException
{
    /// <summary>
    /// Its message is shown to the user as it stands, with exit code 1.
    /// </summary>
    public AgentCliValidationException(string message)
        : base(message)
    {
    }
}
