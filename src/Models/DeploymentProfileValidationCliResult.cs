using System.Collections.Generic;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents the typed response payload for deployment profile validation command execution.
/// </summary>
public sealed class DeploymentProfileValidationCliResult
{
    public int ExitCode { get; init; }

    /// <summary>
    /// Defaults to an empty list, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];

    public string? ErrorMessage { get; init; }
}
