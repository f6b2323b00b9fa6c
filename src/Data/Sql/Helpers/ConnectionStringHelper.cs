namespace WelsaTo.Data.Sql.Helpers;

/// <summary>
/// Reads the database connection string from the process environment.
/// </summary>
public static class ConnectionStringHelper
{
    /// <summary>
    /// The environment variable that holds the connection string.
    /// </summary>
    public const string EnvironmentVariableName = "SQL_CONNECTION_STRING";

    /// <summary>
    /// Returns the value of SQL_CONNECTION_STRING, or null when it is unset or blank.
    /// </summary>
    public static string? GetConnectionStringFromEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(EnvironmentVariableName);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
