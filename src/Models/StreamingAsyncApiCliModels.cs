/*
 * Mutable option and result classes for the command that produces a streaming AsyncAPI spec:
 * options collect format, output path and document metadata, and the result returns the spec text
 * or an error.
 */
namespace WelsaTo.Cli.Models;

public sealed class StreamingAsyncApiCliOptions
{
    public StreamingAsyncApiOutputFormat Format { get; set; }
    public string? OutputPath { get; set; }
    public string? AsyncApiVersion { get; set; }
    public string? InfoTitle { get; set; }
    public string? InfoVersion { get; set; }
    public string? InfoDescription { get; set; }
    public string? ServerUrl { get; set; }
    public string? ServerProtocol { get; set; }
    public string? ServerDescription { get; set; }
    public string? TermsOfService { get; set; }
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactUrl { get; set; }
    public string? LicenseName { get; set; }
    public string? LicenseUrl { get; set; }
    /// <summary>
    /// Nullable, so leaving it unset is distinct from an explicit false.
    /// </summary>
    public bool? IncludeSamples { get; set; }
}

public sealed class StreamingAsyncApiCliResult
{
    /// <summary>
    /// Only ExitCode is init-only; the other result properties can still be set after construction.
    /// </summary>
    public int ExitCode { get; init; }
    public string? SpecContent { get; set; }
    public ResolvedStreamingAsyncApiOptions? ResolvedOptions { get; set; }
    public string? ErrorMessage { get; set; }
}
