namespace WelsaTo.Cli.Models;

/// <summary>
/// Represents parsed CLI options for secret-storage operations.
/// </summary>
public sealed record SecretStorageCliOptions
{
    /// <summary>
    /// Gets the secret-storage command selected by the operator.
    /// </summary>
    public SecretStorageCommand Command { get; init; }
        = SecretStorageCommand.None;

    /// <summary>
    /// Gets the optional SQL connection string override.
    /// </summary>
    public string? ConnectionString { get; init; }
        = null;

    /// <summary>
    /// Gets the optional current master key override.
    /// </summary>
    public string? MasterKey { get; init; }
        = null;

    /// <summary>
    /// Gets the optional retired master key overrides.
    /// </summary>
    public IReadOnlyList<string>? RetiredMasterKeys { get; init; }
        = null;

    /// <summary>
    /// Gets the optional row-batch size used during listing or rewrap behavior.
    /// </summary>
    public int? PageSize { get; init; }
        = null;

    /// <summary>
    /// Gets an explicit FIPS-policy override when present.
    /// </summary>
    public bool? RequireFipsCompliance { get; init; }
        = null;

    /// <summary>
    /// Gets the selected output format for list-oriented commands.
    /// </summary>
    public SecretStorageOutputFormat? OutputFormat { get; init; }
        = null;
}
