/*
 * Holds the data passed through the auth command: the options parsed from the command line, the
 * outcome of parsing, the result of running a command, and the request sent to the auth-context
 * API.
 */
namespace WelsaTo.Cli.Models;

public sealed class AuthCliOptions
{
    public AuthCommand Command { get; set; }
    public string? ProfileName { get; set; }
    public Guid? WorkspaceId { get; set; }
    public string? AccessToken { get; set; }

    /// <summary>
    /// Get-only and created empty, so callers add roles to this list instead of replacing it, and
    /// it is never null.
    /// </summary>
    public List<string> ActorRoles { get; } = new();

    public string? ApiBaseUrl { get; set; }
    public string? ActorId { get; set; }
    public string? OutputFormat { get; set; }
    public bool SetDefault { get; set; }
}

public sealed class AuthCliResult
{
    public int ExitCode { get; set; }

    public string? ErrorMessage { get; set; }

    public string? ErrorDetail { get; set; }

    public ResolvedAuthOptions ResolvedOptions { get; set; } = null!;

    public string? ActiveProfileName { get; set; }

    public IReadOnlyList<AuthProfileSummaryDto>? Profiles { get; set; }

    public AuthCurrentContextSnapshot? CurrentContext { get; set; }

    public string? Message { get; set; }
}

public sealed class AuthCommandParseResult
{
    /// <summary>
    /// Private, so instances come only from Success, which sets Options and clears ErrorMessage, or
    /// from Failure, which does the reverse.
    /// </summary>
    private AuthCommandParseResult(bool isSuccess, AuthCliOptions? options, string? errorMessage, bool showUsage)
    {
        IsSuccess = isSuccess;
        Options = options;
        ErrorMessage = errorMessage;
        ShowUsage = showUsage;
    }

    public bool IsSuccess { get; }
    public AuthCliOptions? Options { get; }
    public string? ErrorMessage { get; }
    public bool ShowUsage { get; }

    public static AuthCommandParseResult Success(AuthCliOptions options)
        => new(true, options, null, false);

    /// <summary>
    /// includeUsage becomes ShowUsage, so the caller can print usage text alongside the error.
    /// </summary>
    public static AuthCommandParseResult Failure(string message, bool includeUsage)
        => new(false, null, message, includeUsage);
}

public sealed record AuthContextApiRequest
{
    /// <summary>
    /// Falls back to a local HTTPS address when no base URI is given in the initializer.
    /// </summary>
    public Uri ApiBaseUri { get; init; } = new("https://localhost:5001");
    public string AccessToken { get; init; } = string.Empty;
}
