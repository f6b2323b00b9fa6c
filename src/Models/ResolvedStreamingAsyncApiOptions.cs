/*
 * Holds settings for writing an AsyncAPI description of streaming events: the spec version, the
 * info block, a server entry, contact and license details, and an output path. It is a mutable
 * class, not a record, so every property except Format can still be changed after construction.
 */
namespace WelsaTo.Cli.Models;

public sealed class ResolvedStreamingAsyncApiOptions
{
    public StreamingAsyncApiOutputFormat Format { get; init; }

    public string? OutputPath { get; set; }

    /// <summary>
    /// Each default here applies only when the caller leaves the field unset.
    /// </summary>
    public string AsyncApiVersion { get; set; } = "2.6.0";

    public string InfoTitle { get; set; } = "WelsaTo Streaming Events";

    public string InfoVersion { get; set; } = "1.0.0";

    public string InfoDescription { get; set; } = string.Empty;

    public string ServerUrl { get; set; } = string.Empty;

    public string ServerProtocol { get; set; } = "amqp";

    public string ServerDescription { get; set; } = string.Empty;

    /// <summary>
    /// Samples are included unless a caller turns them off.
    /// </summary>
    public bool IncludeSamples { get; set; } = true;

    /// <summary>
    /// The optional terms, contact and license values stay null when no value is given.
    /// </summary>
    public string? TermsOfService { get; set; }

    public string? ContactName { get; set; }

    public string? ContactEmail { get; set; }

    public string? ContactUrl { get; set; }

    public string? LicenseName { get; set; }

    public string? LicenseUrl { get; set; }
}
