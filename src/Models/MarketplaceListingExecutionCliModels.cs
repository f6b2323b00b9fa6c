/*
 * Defines the data for a command that works on a marketplace listing's execution settings. It
 * covers the parsed options, the API context, the request body carrying an execution object, the
 * listing draft and the outcome with its exit code and messages. Parse results come only from the
 * two factories, because the constructor is private.
 */
using System.Text.Json.Serialization;
using WelsaTo.Core.Marketplace;

namespace WelsaTo.Cli.Models;

/// <summary>
/// Here the tenant is required and the base address is a Uri, whereas the options hold them as a
/// nullable Guid and a raw string; ListingId and AccessToken may still be null.
/// </summary>
public sealed record MarketplaceListingExecutionApiContext(
    Uri ApiBaseUri,
    Guid TenantId,
    string? ListingId,
    string? AccessToken);

/// <summary>
/// Strings default to empty and Execution to a new instance, so a draft built without these values
/// never holds null for them.
/// </summary>
public sealed record MarketplaceListingExecutionCliDto
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Slug { get; init; } = string.Empty;
    public MarketplaceAgentExecution Execution { get; init; } = new();
}

public sealed class MarketplaceListingExecutionCliOptions
{
    public MarketplaceListingExecutionCommand Command { get; init; }
    /// <summary>
    /// Each nullable member stays null when its option was not supplied, so an explicit false for
    /// Containerized differs from an absent one.
    /// </summary>
    public Guid? TenantId { get; set; }
    public string? ListingId { get; set; }
    public bool? Containerized { get; set; }
    public string? DefaultRuntime { get; set; }
    public string? SandboxNotes { get; set; }
    public Guid? WorkspaceId { get; set; }
    public string? ApiBaseUrl { get; set; }
    public string? AccessToken { get; set; }
}

public sealed class MarketplaceListingExecutionCliRequest
{
    /// <summary>
    /// The attribute fixes the JSON name as lowercase execution whatever naming policy the
    /// serializer uses.
    /// </summary>
    [JsonPropertyName("execution")]
    public MarketplaceAgentExecution? Execution { get; init; }
}

public sealed class MarketplaceListingExecutionCommandParseResult
{
    private MarketplaceListingExecutionCommandParseResult()
    {
    }

    public bool IsSuccess { get; private set; }
    public MarketplaceListingExecutionCliOptions? Options { get; private set; }
    public string? ErrorMessage { get; private set; }
    public bool ShowUsage { get; private set; }

    /// <summary>
    /// Success sets only IsSuccess and Options, and Failure sets only the error and the usage flag,
    /// leaving Options null; private setters keep each pair unchanged after creation.
    /// </summary>
    public static MarketplaceListingExecutionCommandParseResult Success(
        MarketplaceListingExecutionCliOptions options) => new()
        {
            IsSuccess = true,
            Options = options
        };

    public static MarketplaceListingExecutionCommandParseResult Failure(string message, bool showUsage) => new()
    {
        IsSuccess = false,
        ErrorMessage = message,
        ShowUsage = showUsage
    };
}

public sealed class MarketplaceListingExecutionCommandResult
{
    public int ExitCode { get; init; }
    public ResolvedMarketplaceListingExecutionOptions? ResolvedOptions { get; set; }
    public MarketplaceListingExecutionCliDto? Draft { get; set; }
    public string? Message { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorDetail { get; set; }
}
