using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;

namespace WelsaTo.Data.Sql.Migrations;

/// <summary>
/// The tables that hold secrets and token hashes, and the paged reads and single-row updates the
/// validation and backfill jobs share. Tables are read by primary key, one page at a time.
/// </summary>
internal static class SecretStorageTables
{
    internal static readonly SecretTable Workspaces = new("workspaces", "secret", "id", null);
    internal static readonly SecretTable Integrations = new("integrations", "secret", "workspace_id", null);
    internal static readonly SecretTable Settings = new("settings", "value", "workspace_id", "is_secret");

    internal static readonly TokenTable AccessTokens = new("access_tokens");
    internal static readonly TokenTable Invites = new("invites");

    /// <summary>
    /// Reads the table one page at a time and hands each row to visit. A page is read completely
    /// before its rows are visited, so visit may run commands on the same connection.
    /// </summary>
    internal static async Task ForEachRowAsync<TRow>(
        Func<Guid?, Task<IReadOnlyList<TRow>>> readPage,
        int pageSize,
        Func<TRow, Task> visit)
        where TRow : PagedRow
    {
        Guid? after = null;
        while (true)
        {
            var page = await readPage(after).ConfigureAwait(false);
            foreach (var row in page)
            {
                await visit(row).ConfigureAwait(false);
            }

            if (page.Count < pageSize)
            {
                return;
            }

            after = page[^1].Id;
        }
    }

    internal static async Task<IReadOnlyList<SecretRow>> ReadSecretPageAsync(
        DbConnection connection,
        SecretTable table,
        Guid? after,
        int pageSize,
        CancellationToken cancellationToken)
    {
        var secretFlag = table.SecretFlagColumn ?? "TRUE";
        await using var command = connection.CreateCommand();
        command.CommandText =
            $"SELECT id, {table.WorkspaceColumn}, {table.ValueColumn}, {secretFlag} FROM {table.Name}"
            + PageClause(command, after, pageSize);

        var rows = new List<SecretRow>(pageSize);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new SecretRow(
                reader.GetGuid(0),
                reader.GetGuid(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetBoolean(3)));
        }

        return rows;
    }

    internal static async Task<IReadOnlyList<TokenRow>> ReadTokenPageAsync(
        DbConnection connection,
        TokenTable table,
        Guid? after,
        int pageSize,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText =
            $"SELECT id, token_hash FROM {table.Name}" + PageClause(command, after, pageSize);

        var rows = new List<TokenRow>(pageSize);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new TokenRow(reader.GetGuid(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
        }

        return rows;
    }

    /// <summary>
    /// Rewrites one value, only if it still holds the value that was read; returns true when the
    /// row was changed.
    /// </summary>
    internal static async Task<bool> UpdateValueAsync(
        DbConnection connection,
        string tableName,
        string column,
        Guid id,
        string oldValue,
        string newValue,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = $"UPDATE {tableName} SET {column} = @new_value WHERE id = @id AND {column} = @old_value";
        AddParameter(command, "new_value", DbType.String, newValue);
        AddParameter(command, "id", DbType.Guid, id);
        AddParameter(command, "old_value", DbType.String, oldValue);

        var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return affected > 0;
    }

    /// <summary>
    /// A valid token hash is a SHA-256 digest written as 64 hexadecimal characters of either case.
    /// </summary>
    internal static bool IsValidTokenHash(string value)
    {
        return value.Length == 64 && value.All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// Lowercase hexadecimal SHA-256 of the token's UTF-8 bytes.
    /// </summary>
    internal static string HashToken(string token)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }

    private static string PageClause(DbCommand command, Guid? after, int pageSize)
    {
        AddParameter(command, "page_size", DbType.Int32, pageSize);
        if (after is null)
        {
            return " ORDER BY id LIMIT @page_size";
        }

        AddParameter(command, "after", DbType.Guid, after.Value);
        return " WHERE id > @after ORDER BY id LIMIT @page_size";
    }

    internal static void AddParameter(DbCommand command, string name, DbType type, object value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.DbType = type;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// A table of secret values. SecretFlagColumn, when set, marks which rows hold a secret; the
    /// workspace's own id serves as its workspace column.
    /// </summary>
    internal sealed record SecretTable(string Name, string ValueColumn, string WorkspaceColumn, string? SecretFlagColumn);

    internal sealed record TokenTable(string Name);

    internal abstract record PagedRow(Guid Id);

    internal sealed record SecretRow(Guid Id, Guid WorkspaceId, string? Value, bool IsSecret) : PagedRow(Id)
    {
        public bool HasSecret => this.IsSecret && !string.IsNullOrEmpty(this.Value);
    }

    internal sealed record TokenRow(Guid Id, string? TokenHash) : PagedRow(Id);
}
