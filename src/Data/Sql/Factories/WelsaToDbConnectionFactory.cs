using System.Data.Common;
using Npgsql;

namespace WelsaTo.Data.Sql.Factories;

/// <summary>
/// Opens connections to the WelsaTo database.
/// </summary>
public interface IWelsaToDbConnectionFactory
{
    /// <summary>
    /// Returns an open connection; the caller disposes it.
    /// </summary>
    Task<DbConnection> OpenConnectionAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Opens PostgreSQL connections (Npgsql) for one connection string of the form
/// <c>Host=…;Port=…;Database=…;Username=…;Password=…</c>.
/// </summary>
public sealed class WelsaToDbConnectionFactory : IWelsaToDbConnectionFactory
{
    private readonly string connectionString;

    public WelsaToDbConnectionFactory(string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        this.connectionString = connectionString;
    }

    public async Task<DbConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new NpgsqlConnection(this.connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
