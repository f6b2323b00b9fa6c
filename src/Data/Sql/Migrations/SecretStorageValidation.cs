using System.Data.Common;
using System.Security.Cryptography;
using WelsaTo.Data.Sql.Factories;
using WelsaTo.Data.Sql.Services;
using static WelsaTo.Data.Sql.Migrations.SecretStorageTables;

namespace WelsaTo.Data.Sql.Migrations;

/// <summary>
/// Counts protected, plaintext and undecryptable secrets and invalid token hashes. Never writes.
/// </summary>
public static class SecretStorageValidation
{
    /// <summary>
    /// Reads the same five tables in the same order as the backfill.
    /// </summary>
    public static async Task<SecretStorageValidationResult> ValidateAsync(
        IWelsaToDbConnectionFactory connectionFactory,
        ISecretProtector secretProtector,
        int pageSize,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        ArgumentNullException.ThrowIfNull(secretProtector);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);

        await using var connection = await connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        var workspaces = await ValidateSecretsAsync(connection, SecretStorageTables.Workspaces, secretProtector, pageSize, cancellationToken).ConfigureAwait(false);
        var integrations = await ValidateSecretsAsync(connection, SecretStorageTables.Integrations, secretProtector, pageSize, cancellationToken).ConfigureAwait(false);
        var settings = await ValidateSecretsAsync(connection, SecretStorageTables.Settings, secretProtector, pageSize, cancellationToken).ConfigureAwait(false);
        var accessTokens = await ValidateTokensAsync(connection, SecretStorageTables.AccessTokens, pageSize, cancellationToken).ConfigureAwait(false);
        var invites = await ValidateTokensAsync(connection, SecretStorageTables.Invites, pageSize, cancellationToken).ConfigureAwait(false);

        return new SecretStorageValidationResult(workspaces, integrations, settings, accessTokens, invites);
    }

    private static async Task<SecretStorageEntityValidationResult> ValidateSecretsAsync(
        DbConnection connection,
        SecretTable table,
        ISecretProtector secretProtector,
        int pageSize,
        CancellationToken cancellationToken)
    {
        // records counts every row, and secrets counts rows with a value; secrets equals
        // protectedValues plus plaintext plus failures.
        int records = 0, secrets = 0, protectedValues = 0, plaintext = 0, failures = 0;
        await ForEachRowAsync(
            after => ReadSecretPageAsync(connection, table, after, pageSize, cancellationToken),
            pageSize,
            async row =>
            {
                records++;
                if (!row.HasSecret)
                {
                    return;
                }

                secrets++;
                if (!secretProtector.IsProtected(row.Value!))
                {
                    plaintext++;
                    return;
                }

                // The decrypted value is discarded; only success is counted. Exceptions other than
                // CryptographicException propagate and end the run.
                try
                {
                    await secretProtector.UnprotectAsync(row.WorkspaceId, row.Value!, cancellationToken).ConfigureAwait(false);
                    protectedValues++;
                }
                catch (CryptographicException)
                {
                    // Missing or unwrappable data key, bad tag, or malformed value.
                    failures++;
                }
            }).ConfigureAwait(false);

        return new SecretStorageEntityValidationResult(records, secrets, protectedValues, plaintext, failures);
    }

    private static async Task<TokenHashValidationResult> ValidateTokensAsync(
        DbConnection connection,
        TokenTable table,
        int pageSize,
        CancellationToken cancellationToken)
    {
        // tokens counts non-empty hashes, and invalid is a subset of tokens.
        int records = 0, tokens = 0, invalid = 0;
        await ForEachRowAsync(
            after => ReadTokenPageAsync(connection, table, after, pageSize, cancellationToken),
            pageSize,
            row =>
            {
                records++;
                if (!string.IsNullOrEmpty(row.TokenHash))
                {
                    tokens++;
                    if (!IsValidTokenHash(row.TokenHash))
                    {
                        invalid++;
                    }
                }

                // Nothing here awaits, so a completed task is returned.
                return Task.CompletedTask;
            }).ConfigureAwait(false);

        return new TokenHashValidationResult(records, tokens, invalid);
    }
}
