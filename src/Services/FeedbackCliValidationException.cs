namespace WelsaTo.Cli.Services;

/// <summary>
/// Represents validation failures encountered while processing CLI input.
/// </summary>
public sealed class FeedbackCliValidationException : Exception
{
    public FeedbackCliValidationException(string message)
        : base(message)
    {
    }
}
