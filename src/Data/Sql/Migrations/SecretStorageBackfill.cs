using System.Data.Common;
using WelsaTo.Data.Sql.Factories;
using WelsaTo.Data.Sql.Services;
using static WelsaTo.Data.Sql.Migrations.SecretStorageTables;

namespace WelsaTo.Data.Sql.Migrations;

/// <summary>
/// Protects plaintext secrets (creating missing workspace data keys) and replaces invalid token
/// hashes with the SHA-256 of the stored token. Protected and undecryptable values are left alone,
/// so a second run changes nothing.
/// </summary>
public static class SecretStorageBackfill
{
    /// <summary>
    /// Three secret tables, then two token tables, in sequence on one connection; each count is of
    /// rows actually updated.
    /// </summary>
    public static async Task<SecretStorageBackfillResult> MigrateAsync(
        IWelsaToDbConnectionFactory connectionFactory,
        ISecretProtector secretProtector,
        int pageSize,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connectionFactory);
        ArgumentNullException.ThrowIfNull(secretProtector);
        // pageSize must be at least 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);

        await using var connection = await connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        var workspaces = await ProtectSecretsAsync(connection, SecretStorageTables.Workspaces, secretProtector, pageSize, cancellationToken).ConfigureAwait(false);
        var integrations = await ProtectSecretsAsync(connection, SecretStorageTables.Integrations, secretProtector, pageSize, cancellationToken).ConfigureAwait(false);
        var settings = await ProtectSecretsAsync(connection, SecretStorageTables.Settings, secretProtector, pageSize, cancellationToken).ConfigureAwait(false);
        var accessTokens = await HashTokensAsync(connection, SecretStorageTables.AccessTokens, pageSize, cancellationToken).ConfigureAwait(false);
        var invites = await HashTokensAsync(connection, SecretStorageTables.Invites, pageSize, cancellationToken).ConfigureAwait(false);

        return new SecretStorageBackfillResult(workspaces, integrations, settings, accessTokens, invites);
    }

    private static async Task<int> ProtectSecretsAsync(
        DbConnection connection,
        SecretTable table,
        ISecretProtector secretProtector,
        int pageSize,
        CancellationToken cancellationToken)
    {
        var updated = 0;
        await ForEachRowAsync(
            after => ReadSecretPageAsync(connection, table, after, pageSize, cancellationToken),
            pageSize,
            async row =>
            {
                // Empty and already protected values are skipped, which makes a rerun change
                // nothing.
                if (!row.HasSecret || secretProtector.IsProtected(row.Value!))
                {
                    return;
                }

                // Protection is scoped by the row's workspace id.
                var protectedValue = await secretProtector.ProtectAsync(row.WorkspaceId, row.Value!, cancellationToken).ConfigureAwait(false);
                // The value that was read is passed along, and the count rises only when the
                // update reports true.
                if (await UpdateValueAsync(connection, table.Name, table.ValueColumn, row.Id, row.Value!, protectedValue, cancellationToken).ConfigureAwait(false))
                {
                    updated++;
                }
            }).ConfigureAwait(false);

        return updated;
    }

    private static async Task<int> HashTokensAsync(
        DbConnection connection,
        TokenTable table,
        int pageSize,
        CancellationToken cancellationToken)
    {
        var updated = 0;
        await ForEachRowAsync(
            after => ReadTokenPageAsync(connection, table, after, pageSize, cancellationToken),
            pageSize,
            async row =>
            {
                // Empty and already valid hashes are skipped; any other content is the raw token
                // and is hashed in place.
                if (string.IsNullOrEmpty(row.TokenHash) || IsValidTokenHash(row.TokenHash))
                {
                    return;
                }

                var hash = HashToken(row.TokenHash);
                if (await UpdateValueAsync(connection, table.Name, "token_hash", row.Id, row.TokenHash, hash, cancellationToken).ConfigureAwait(false))
                {
                    updated++;
                }
            }).ConfigureAwait(false);

        return updated;
    }
}
