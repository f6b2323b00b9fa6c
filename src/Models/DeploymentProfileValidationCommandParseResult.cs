namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents deployment profile validation CLI argument parse outcome.
/// </summary>
/// <param name="IsSuccess">A value indicating whether parsing succeeded.</param>
/// <param name="Options">Parsed deployment profile validation command options when successful.</param>
/// <param name="ErrorMessage">A user-facing parse error when unsuccessful.</param>
/// <param name="ShowUsage">A value indicating whether usage text should be shown.</param>
public sealed record DeploymentProfileValidationCommandParseResult(
    bool IsSuccess,
    DeploymentProfileValidationCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// Creates a successful parse result.
    /// </summary>
    public static DeploymentProfileValidationCommandParseResult Success(
        DeploymentProfileValidationCliOptions options) => new(true, options, null, false);

    /// <summary>
    /// Creates a failed parse result.
    /// </summary>
    public static DeploymentProfileValidationCommandParseResult Failure(string message, bool showUsage) =>
        new(false, null, message, showUsage);
}
