/*
 * Records that carry the template dashboard command's parsed options, its parse outcome, its run
 * result and the dashboard payload it reports. Properties on the result and DTO records carry both
 * System.Text.Json and Newtonsoft attributes with the same camelCase names, so either serializer
 * writes the same JSON keys. Parsing yields either options or an error message with a usage flag,
 * never both.
 */
namespace WelsaTo.Cli.Models;

using System.Text.Json.Serialization;
using Newtonsoft.Json;

/// <summary>Options for the template dashboard command.</summary>
    public sealed record TemplateDashboardCliOptions
    {
    /// <summary>
    /// Defaults to Export, so options parsed without an explicit command still run the export.
    /// </summary>
    public TemplateDashboardCommand Command { get; init; } = TemplateDashboardCommand.Export;

    /// <summary>
    /// Null when not supplied, since, unlike Command, no default is set here.
    /// </summary>
    public Guid? WorkspaceId { get; init; }

    public string? ApiBaseUrl { get; init; }

    public string? AccessToken { get; init; }

    /// <summary>
    /// Nullable with no default, so an unset format stays distinguishable from any chosen value.
    /// </summary>
    public TemplateDashboardOutputFormat? OutputFormat { get; init; }

    public string? TeamFilter { get; init; }
    }

/// <summary>Outcome of running the template dashboard command.</summary>
    public sealed record TemplateDashboardCliResult(
    [property: JsonPropertyName("exitCode")] [property: JsonProperty("exitCode")] int ExitCode = 0,
    [property: JsonPropertyName("dashboard")] [property: JsonProperty("dashboard")] TemplateDashboardDto? Dashboard = null,
    [property: JsonPropertyName("resolvedOptions")] [property: JsonProperty("resolvedOptions")] ResolvedTemplateDashboardOptions? ResolvedOptions = null,
    [property: JsonPropertyName("message")] [property: JsonProperty("message")] string? Message = null,
    [property: JsonPropertyName("errorMessage")] [property: JsonProperty("errorMessage")] string? ErrorMessage = null,
    [property: JsonPropertyName("errorDetail")] [property: JsonProperty("errorDetail")] string? ErrorDetail = null);

/// <summary>Result of parsing the template dashboard command line.</summary>
    public sealed record TemplateDashboardCommandParseResult(bool IsSuccess, TemplateDashboardCliOptions? Options, string? ErrorMessage, bool ShowUsage)
    {
    /// <summary>
    /// Success always pairs the options with a null error and ShowUsage false.
    /// </summary>
    public static TemplateDashboardCommandParseResult Success(TemplateDashboardCliOptions options)
        => new(true, options, null, false);

    /// <summary>
    /// Failure leaves Options null, and showHelp becomes ShowUsage so the caller decides whether to
    /// print usage.
    /// </summary>
    public static TemplateDashboardCommandParseResult Failure(string message, bool showHelp)
        => new(false, null, message, showHelp);
    }

/// <summary>Top-level dashboard DTO.</summary>
    public sealed record TemplateDashboardDto
    {
    [JsonPropertyName("totalTemplates")]
    [JsonProperty("totalTemplates")]
    public int TotalTemplates { get; init; }

    /// <summary>
    /// Starts as a summary with all four counts at zero rather than null, so a dashboard built
    /// without adoption data still serializes an adoption object.
    /// </summary>
    [JsonPropertyName("adoption")]
    [JsonProperty("adoption")]
    public TemplateDashboardAdoptionSummaryDto Adoption { get; init; } = new();

    /// <summary>
    /// Starts as an empty list, so an unfilled dashboard serializes teams as an empty array rather
    /// than null.
    /// </summary>
    [JsonPropertyName("teams")]
    [JsonProperty("teams")]
    public List<TemplateDashboardTeamDto> Teams { get; init; } = [];
    }

/// <summary>Adoption metrics across the dashboard scope.</summary>
    public sealed record TemplateDashboardAdoptionSummaryDto(
    [property: JsonPropertyName("successfulInstallations")] [property: JsonProperty("successfulInstallations")] int SuccessfulInstallations = 0,
    [property: JsonPropertyName("failedInstallations")] [property: JsonProperty("failedInstallations")] int FailedInstallations = 0,
    [property: JsonPropertyName("tasksCreated")] [property: JsonProperty("tasksCreated")] int TasksCreated = 0,
    [property: JsonPropertyName("tasksCompleted")] [property: JsonProperty("tasksCompleted")] int TasksCompleted = 0);
