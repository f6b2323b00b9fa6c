/*
 * Runs secret storage maintenance against the SQL database. ExecuteAsync resolves the connection
 * string and secret protection settings, then builds a connection factory. It also builds a
 * SecretProtector backed by a per-run key registry repository, memory cache and
 * WorkspaceKeyService. It then dispatches to validation or backfill, and both use the resolved
 * page size. Outcomes come back as a SecretStorageCliResult with an integer exit code. Validation
 * returns 2 when any counted problem is found, while a completed backfill returns 0.
 */
using WelsaTo.Cli.Models;
using WelsaTo.Data.Sql.Factories;
using WelsaTo.Data.Sql.Helpers;
using WelsaTo.Data.Sql.Migrations;
using WelsaTo.Data.Sql.Repositories;
using WelsaTo.Data.Sql.Services;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Thrown only during option resolution here; ExecuteAsync maps it to ValidationError.
/// </summary>
internal sealed class SecretStorageCliValidationException(string message) : Exception(message);

public class SecretStorageCommandHandler
{
    /// <summary>
    /// Here ExecutionFailed means validation found problems. There is no separate cancellation
    /// catch, so cancellation lands in the general catch as UnexpectedError and is logged.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        ValidationError = 1,
        ExecutionFailed = 2,
        UnexpectedError = 3
    }

    private readonly IConfiguration configuration;
    private readonly ILogger<SecretStorageCommandHandler> logger;

    public SecretStorageCommandHandler(IConfiguration configuration, ILogger<SecretStorageCommandHandler> logger)
    {
        this.configuration = configuration;
        this.logger = logger;
    }

    public async Task<SecretStorageCliResult> ExecuteAsync(SecretStorageCliOptions options, CancellationToken ct)
    {
        try
        {
            // Resolution runs before the factory and protector are built. A missing connection
            // string or master key returns exit code 1 before either exists.
            var resolved = this.ResolveOptions(options);
            var factory = new WelsaToDbConnectionFactory(resolved.ConnectionString);
            var secretProtector = BuildSecretProtector(factory, resolved);

            // The default arm covers any command other than the two handled and still returns the
            // resolved options.
            return resolved.Command switch
            {
                SecretStorageCommand.Validate => await ExecuteValidationAsync(factory, secretProtector, resolved, ct)
                    .ConfigureAwait(false),
                SecretStorageCommand.Backfill => await ExecuteBackfillAsync(factory, secretProtector, resolved, ct)
                    .ConfigureAwait(false),
                _ => new SecretStorageCliResult
                {
                    ExitCode = (int)ExitCode.ValidationError,
                    ErrorMessage = "Unsupported secret storage command.",
                    ResolvedOptions = resolved
                }
            };
        }
        catch (SecretStorageCliValidationException ex)
        {
            return new SecretStorageCliResult
            {
                ExitCode = (int)ExitCode.ValidationError,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Unexpected error executing secret storage command.");
            return new SecretStorageCliResult
            {
                ExitCode = (int)ExitCode.UnexpectedError,
                ErrorMessage = "Unexpected error: " + ex.Message
            };
        }
    }

    private static async Task<SecretStorageCliResult> ExecuteValidationAsync(
        IWelsaToDbConnectionFactory factory,
        ISecretProtector secretProtector,
        ResolvedSecretStorageOptions resolved,
        CancellationToken ct)
    {
        var result = await SecretStorageValidation.ValidateAsync(
                factory,
                secretProtector,
                resolved.PageSize,
                ct)
            .ConfigureAwait(false);

        // Finding issues is not an exception. The full validation result is still returned
        // alongside exit code 2.
        var hasIssues = HasValidationIssues(result);

        return new SecretStorageCliResult
        {
            ExitCode = hasIssues ? (int)ExitCode.ExecutionFailed : (int)ExitCode.Success,
            ValidationResult = result,
            ResolvedOptions = resolved,
            ErrorMessage = hasIssues
                ? "Secret storage validation detected plaintext secrets, invalid hashes, or decryption failures."
                : null
        };
    }

    private static async Task<SecretStorageCliResult> ExecuteBackfillAsync(
        IWelsaToDbConnectionFactory factory,
        ISecretProtector secretProtector,
        ResolvedSecretStorageOptions resolved,
        CancellationToken ct)
    {
        var result = await SecretStorageBackfill.MigrateAsync(
                factory,
                secretProtector,
                resolved.PageSize,
                ct)
            .ConfigureAwait(false);

        return new SecretStorageCliResult
        {
            ExitCode = (int)ExitCode.Success,
            BackfillResult = result,
            ResolvedOptions = resolved
        };
    }

    /// <summary>
    /// Eight counters are checked, and any nonzero one counts as an issue. Workspaces, integrations
    /// and settings are judged by plaintext values and decryption failures; access tokens and
    /// invites are judged by invalid tokens. Example: only Invites.InvalidTokens = 1 gives true and
    /// exit code 2.
    /// </summary>
    private static bool HasValidationIssues(SecretStorageValidationResult result)
    {
        return result.Workspaces.PlaintextValues > 0
               || result.Workspaces.DecryptionFailures > 0
               || result.Integrations.PlaintextValues > 0
               || result.Integrations.DecryptionFailures > 0
               || result.Settings.PlaintextValues > 0
               || result.Settings.DecryptionFailures > 0
               || result.AccessTokens.InvalidTokens > 0
               || result.Invites.InvalidTokens > 0;
    }

    private ResolvedSecretStorageOptions ResolveOptions(SecretStorageCliOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var connectionString = this.ResolveConnectionString(options.ConnectionString);
        var secretProtectionOptions = this.ResolveSecretProtectionOptions(options);
        // Uses 500 when no page size is given; no range check is applied here.
        var pageSize = options.PageSize ?? 500;
        // A missing format becomes the enum's zero value.
        var outputFormat = options.OutputFormat ?? default;

        return new ResolvedSecretStorageOptions
        {
            Command = options.Command,
            ConnectionString = connectionString,
            MasterKey = secretProtectionOptions.MasterKey ?? string.Empty,
            RetiredMasterKeys = secretProtectionOptions.RetiredMasterKeys,
            PageSize = pageSize,
            KeyCacheTtl = secretProtectionOptions.KeyCacheTtl,
            RequireFipsCompliance = secretProtectionOptions.RequireFipsCompliance,
            OutputFormat = outputFormat
        };
    }

    /// <summary>
    /// Precedence is the override, then ConnectionStrings:SqlDatabase, then
    /// ConnectionStringHelper's environment lookup. The chosen value is trimmed.
    /// </summary>
    private string ResolveConnectionString(string? connectionStringOverride)
    {
        if (!string.IsNullOrWhiteSpace(connectionStringOverride))
        {
            return connectionStringOverride.Trim();
        }

        var configured = this.configuration.GetConnectionString("SqlDatabase");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        var fromEnvironment = ConnectionStringHelper.GetConnectionStringFromEnvironment();
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return fromEnvironment.Trim();
        }

        throw new SecretStorageCliValidationException(
            "SQL connection string is required. Supply --connection-string or configure ConnectionStrings:SqlDatabase.");
    }

    /// <summary>
    /// Binds the SecretProtection section, or uses fresh options if it is absent. The master key
    /// from the command line wins, and a blank result throws. Enabled is forced on, and KeyCacheTtl
    /// always comes from configuration.
    /// </summary>
    private SecretProtectionOptions ResolveSecretProtectionOptions(SecretStorageCliOptions options)
    {
        var bound = this.configuration.GetSection("SecretProtection")
            .Get<SecretProtectionOptions>() ?? new SecretProtectionOptions();

        var masterKey = !string.IsNullOrWhiteSpace(options.MasterKey)
            ? options.MasterKey.Trim()
            : bound.MasterKey;

        if (string.IsNullOrWhiteSpace(masterKey))
        {
            throw new SecretStorageCliValidationException(
                "Secret protection master key is required. Supply --master-key or configure SecretProtection:MasterKey.");
        }

        // Supplied retired keys replace the configured list completely after blank entries are
        // dropped. For example, ["", " "] gives an empty array, and the configured keys are
        // ignored.
        var retiredKeys = options.RetiredMasterKeys?
                              .Where(key => !string.IsNullOrWhiteSpace(key))
                              .ToArray()
                          ?? bound.RetiredMasterKeys;

        return new SecretProtectionOptions
        {
            Enabled = true,
            MasterKey = masterKey,
            RetiredMasterKeys = retiredKeys,
            KeyCacheTtl = bound.KeyCacheTtl,
            RequireFipsCompliance = options.RequireFipsCompliance ?? bound.RequireFipsCompliance
        };
    }

    /// <summary>
    /// Builds fresh protection options, copying the retired keys into a new array. Keys cached in
    /// the new MemoryCache live only as long as this run. TimeProvider.System supplies the real
    /// clock to the key service.
    /// </summary>
    private static SecretProtector BuildSecretProtector(
        IWelsaToDbConnectionFactory factory,
        ResolvedSecretStorageOptions resolved)
    {
        var protectionOptions = new SecretProtectionOptions
        {
            Enabled = true,
            MasterKey = resolved.MasterKey,
            RetiredMasterKeys = resolved.RetiredMasterKeys.ToArray(),
            KeyCacheTtl = resolved.KeyCacheTtl,
            RequireFipsCompliance = resolved.RequireFipsCompliance
        };

        var registryRepository = new SecretKeyRegistryRepository(factory);
        var cache = new MemoryCache(new MemoryCacheOptions());
        var keyService = new WorkspaceKeyService(
            registryRepository,
            cache,
            Options.Create(protectionOptions),
            TimeProvider.System);

        return new SecretProtector(Options.Create(protectionOptions), keyService);
    }
}
