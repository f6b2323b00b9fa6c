/*
 * Records hold the outcome of a secret-storage CLI command (an exit code, error text, and any
 * validation, backfill or resolved-options result) plus a parse result that gives either parsed
 * options or an error with a usage flag.
 */
using WelsaTo.Data.Sql.Migrations;

namespace WelsaTo.Cli.Models;

public sealed record SecretStorageCliResult
{
    public int ExitCode { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorDetail { get; init; }
    public SecretStorageValidationResult? ValidationResult { get; init; }
    public SecretStorageBackfillResult? BackfillResult { get; init; }
    public ResolvedSecretStorageOptions? ResolvedOptions { get; init; }
}

public sealed record SecretStorageCommandParseResult(
    bool IsSuccess,
    SecretStorageCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    /// <summary>
    /// Throws on null options, so a success built here always carries options and no error message.
    /// </summary>
    public static SecretStorageCommandParseResult Success(SecretStorageCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return new SecretStorageCommandParseResult(true, options, null, false);
    }

    public static SecretStorageCommandParseResult Failure(string message, bool showUsage)
    {
        return new SecretStorageCommandParseResult(false, null, message, showUsage);
    }
}
