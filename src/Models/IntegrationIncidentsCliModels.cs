/*
 * Carries the data for an integration-incidents command. A parse outcome holds either the options
 * or an error message. A filter narrows by an optional provider, an optional project key and a
 * number of hours. The result's summary counts three kinds of incident overall, per provider and
 * per project.
 */
using WelsaTo.Core.Enums;

namespace WelsaTo.Cli.Models;

public sealed record IntegrationIncidentsCommandParseResult(
    bool IsSuccess,
    IntegrationIncidentsCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// Success supplies options with no error and no usage display, while Failure leaves Options
    /// null, so from these factories Options is non-null exactly when IsSuccess is true.
    /// </summary>
    public static IntegrationIncidentsCommandParseResult Success(IntegrationIncidentsCliOptions options)
        => new(true, options, null, false);

    public static IntegrationIncidentsCommandParseResult Failure(string message, bool showUsage)
        => new(false, null, message, showUsage);
}

public sealed record IntegrationIncidentsFilter(
    ProjectSystemType? Provider,
    string? ProjectKey,
    int Hours);

public sealed record IntegrationIncidentsCliResult
{
    public int ExitCode { get; init; }
    public IntegrationIncidentSummaryCliDto? Summary { get; init; }
    public ResolvedIntegrationIncidentsOptions? ResolvedOptions { get; init; }
    public string? Message { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorDetail { get; init; }
}

public sealed class IntegrationIncidentSummaryCliDto
{
    /// <summary>
    /// Both row lists start empty rather than null, so a summary with no incidents can be
    /// enumerated without null checks.
    /// </summary>
    public List<IntegrationIncidentSummaryRowCliDto> ByProvider { get; set; } = [];
    public List<IntegrationIncidentSummaryRowCliDto> ByProject { get; set; } = [];
    /// <summary>
    /// These are counts for the whole summary, in the same three categories that each row carries
    /// per Key.
    /// </summary>
    public int GuardrailDenials { get; init; }
    public int MissingScopeFailures { get; set; }
    public int ConfigurationExports { get; set; }
}

public sealed class IntegrationIncidentSummaryRowCliDto
{
    public string? Key { get; init; }
    public int GuardrailDenials { get; set; }
    public int MissingScopeFailures { get; set; }
    public int ConfigurationExports { get; set; }
}
