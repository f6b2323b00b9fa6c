using System;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents command options for the workspace doctor CLI.
/// </summary>
public sealed record DoctorCliOptions
{
    public DoctorCommand Command { get; init; }

    public Guid? WorkspaceId { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    /// <summary>
    /// Nullable, so an unset format stays distinguishable from any enum value.
    /// </summary>
    public DoctorOutputFormat? OutputFormat { get; init; }
}
