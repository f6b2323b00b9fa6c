namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents CLI options for deployment profile validation.
/// </summary>
public sealed class DeploymentProfileValidationCliOptions
{
    /// <summary>
    /// Nullable, so a missing path is left for the caller to detect.
    /// </summary>
    public string? ProfilePath { get; set; }
}
