/*
 * Runs the secret-storage backfill and validate commands against a real PostgreSQL database, with
 * each test in a schema of its own. The constructor reads the connection string from
 * WELSATO_TEST_PG, builds a second one whose search path is the new schema, walks up from the
 * output directory to find schema.sql and loads it there, and Dispose drops the schema again. Fill
 * seeds rows, Run hands the schema connection to the CLI, and Column reads stored values back, so
 * tests can compare what the CLI reports with what the database holds.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;

namespace WelsaTo.Cli.Tests;

/// <summary>
/// secret-storage against the PostgreSQL database named by WELSATO_TEST_PG (exported by .ci/run).
/// Each test loads src/Data/Sql/schema.sql into a schema of its own and drops it afterwards.
/// </summary>
public sealed class SecretStorageTests : IDisposable
{
    /// <summary>
    /// Two different 32-byte keys in base64, the form --master-key takes; data protected with
    /// KeyOne cannot be opened with KeyTwo alone.
    /// </summary>
    private static readonly string KeyOne = Convert.ToBase64String(Enumerable.Repeat((byte)1, 32).ToArray());
    private static readonly string KeyTwo = Convert.ToBase64String(Enumerable.Repeat((byte)2, 32).ToArray());

    private readonly string baseConnection;
    /// <summary>
    /// A GUID without dashes keeps the name unique per test and valid as an unquoted identifier, so
    /// tests don't see each other's tables.
    /// </summary>
    private readonly string schema = "t_" + Guid.NewGuid().ToString("N");
    private readonly string connection;

    public SecretStorageTests()
    {
        this.baseConnection = Environment.GetEnvironmentVariable("WELSATO_TEST_PG") is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException("WELSATO_TEST_PG is not set: run .ci/run, or export the Npgsql connection string of a database where tests may create schemas.");
        // SearchPath makes the unqualified table names in schema.sql, in the CLI and in the test
        // queries resolve to this test's schema.
        this.connection = new NpgsqlConnectionStringBuilder(this.baseConnection) { SearchPath = this.schema }.ConnectionString;

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs parent directories until one holds schema.sql, and throws once the filesystem
        // root has been passed.
        while (!File.Exists(Path.Combine(dir.FullName, "src/Data/Sql/schema.sql")))
        {
            dir = dir.Parent ?? throw new FileNotFoundException("src/Data/Sql/schema.sql");
        }

        this.Execute($"CREATE SCHEMA {this.schema}");
        this.Execute(File.ReadAllText(Path.Combine(dir.FullName, "src/Data/Sql/schema.sql")));
    }

    public void Dispose()
    {
        using var db = new NpgsqlConnection(this.baseConnection);
        db.Open();
        // CASCADE also removes every table that schema.sql created in the schema.
        using var command = new NpgsqlCommand($"DROP SCHEMA IF EXISTS {this.schema} CASCADE", db);
        command.ExecuteNonQuery();
    }

    [Fact]
    public void Backfill_ProtectsSecretsAndHashesTokens_ThenValidatePassesAndARerunChangesNothing()
    {
        this.Fill(3);

        // A page size of 2 with 3 rows per table forces a second, partial page, so the backfill
        // must carry on past the first page.
        var run = this.Run("backfill", "--master-key", KeyOne, "--page-size", "2");

        Assert.Equal(0, run.ExitCode);
        foreach (var entity in new[] { "Workspaces", "Integrations", "Settings", "AccessTokens", "Invites" })
        {
            // Each entity's line in the table summary must show 3, one per seeded workspace.
            Assert.Matches(new Regex($@"^{entity}\s+3\s*$", RegexOptions.Multiline), run.Stdout);
        }

        // Every secret column must now carry the enc:v1: prefix, while non-secret settings stay as
        // they were written.
        Assert.All(this.Column("SELECT secret FROM workspaces UNION ALL SELECT secret FROM integrations UNION ALL SELECT value FROM settings WHERE is_secret"),
            value => Assert.StartsWith("enc:v1:", value));
        Assert.Equal(["plain", "plain", "plain"], this.Column("SELECT value FROM settings WHERE NOT is_secret"));
        // Tokens are replaced by the lowercase hex SHA-256 of the raw token; for example, the hash
        // of token-0 must be among the stored hashes.
        Assert.Contains(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("token-0"))), this.Column("SELECT token_hash FROM access_tokens"));
        // One key row per workspace: 3 workspaces give 3 rows.
        Assert.Equal(3, this.Column("SELECT workspace_id::text FROM secret_keys").Count);

        Assert.Equal(0, this.Run("validate", "--master-key", KeyOne).ExitCode);
        // A second backfill reports zero in each of its five counts, so already protected rows are
        // left alone.
        Assert.Equal("0 0 0 0 0", Counts(JsonDocument.Parse(this.Run("backfill", "--master-key", KeyOne, "--output", "json").Stdout).RootElement));
    }

    [Theory]
    [InlineData("2")]
    [InlineData("500")]
    public void Validate_CountsEveryTableAcrossPages_ExitsTwo_AndWritesNothing(string pageSize)
    {
        // Two workspaces are backfilled, then two plaintext ones are added, then one whose
        // prefixed value isn't valid base64, so the tables hold a mix of protected, plaintext and
        // failing rows.
        this.Fill(2);
        Assert.Equal(0, this.Run("backfill", "--master-key", KeyOne).ExitCode);
        this.Fill(2);
        this.Execute("INSERT INTO workspaces VALUES (gen_random_uuid(), 'enc:v1:not-base64')");

        var run = this.Run("validate", "--master-key", KeyOne, "--page-size", pageSize, "--output", "json");

        Assert.Equal(2, run.ExitCode);
        Assert.Contains("Secret storage validation detected plaintext secrets, invalid hashes, or decryption failures.", run.Stderr);
        var json = JsonDocument.Parse(run.Stdout).RootElement;
        // Counts are the JSON property values in order. For example, Settings reads as 8 rows, 4
        // of them secret, 2 protected, 2 plaintext and no failure. Workspaces likewise has 5
        // secret rows, 2 protected, 2 plaintext and 1 failure from the bad row.
        Assert.Equal("5 5 2 2 1", Counts(json.GetProperty("Workspaces")));
        Assert.Equal("4 4 2 2 0", Counts(json.GetProperty("Integrations")));
        Assert.Equal("8 4 2 2 0", Counts(json.GetProperty("Settings")));
        Assert.Equal("4 4 2", Counts(json.GetProperty("AccessTokens")));
        Assert.Equal("4 4 2", Counts(json.GetProperty("Invites")));
        // Validate only reports: both plaintext workspace secrets are still unchanged afterward.
        Assert.Equal(2, this.Column("SELECT secret FROM workspaces WHERE secret LIKE 'w-%'").Count);
    }

    [Theory]
    [InlineData(true, 0, "2 0 0")]
    [InlineData(false, 2, "0 0 2")]
    public void Validate_UnwrapsWithRetiredMasterKey_AndCountsWrongKeyAsDecryptionFailures(bool giveRetiredKey, int exitCode, string protectedPlaintextFailures)
    {
        this.Fill(2);
        Assert.Equal(0, this.Run("backfill", "--master-key", KeyOne).ExitCode);

        // The data was protected with KeyOne; with KeyTwo as the current key, it can only be
        // opened when KeyOne is passed as the retired key.
        var run = giveRetiredKey
            ? this.Run("validate", "--master-key", KeyTwo, "--retired-master-key", KeyOne, "--output", "json")
            : this.Run("validate", "--master-key", KeyTwo, "--output", "json");

        Assert.Equal(exitCode, run.ExitCode);
        var json = JsonDocument.Parse(run.Stdout).RootElement;
        foreach (var entity in new[] { "Workspaces", "Integrations", "Settings" })
        {
            // The last four counts per table are 2 secret rows, then either 2 protected and 0
            // failures with the retired key, or 0 protected and 2 failures without it, which makes
            // validate exit 2.
            Assert.EndsWith(" 2 " + protectedPlaintextFailures, Counts(json.GetProperty(entity)));
        }
    }

    [Theory]
    [InlineData(1, "--page-size must be greater than zero.", "--master-key", "MK", "--page-size", "0")]
    [InlineData(1, "Secret protection master key is required.")]
    [InlineData(3, "Unexpected error: Secret protection master key must be 32 bytes", "--master-key", "c2hvcnQ=")]
    public void Mistakes_ExitWithTheirCodeAndMessage(int exitCode, string message, params string[] options)
    {
        // MK is swapped for the valid KeyOne, so the page-size case fails on the page size alone;
        // an empty option list gives the missing-key case.
        var run = this.Run("validate", options.Select(o => o == "MK" ? KeyOne : o).ToArray());

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(message, run.Stderr);
    }

    [Theory]
    [InlineData("WELSATO__ConnectionStrings__SqlDatabase")]
    [InlineData("SQL_CONNECTION_STRING")]
    [InlineData(null)]
    public void ConnectionString_ComesFromConfigurationOrEnvironment_ElseExitsOne(string? variable)
    {
        // Both names are set to empty first, so values in the test host's environment can't supply
        // a connection; the case's variable then alone provides the schema connection.
        var env = new Dictionary<string, string?> { ["ConnectionStrings__SqlDatabase"] = "", ["SQL_CONNECTION_STRING"] = "" };
        if (variable is not null)
        {
            env[variable] = this.connection;
        }

        var run = CliRunner.Run(env, null, "secret-storage", "validate", "--master-key", KeyOne);

        Assert.Equal(variable is null ? 1 : 0, run.ExitCode);
        if (variable is null)
        {
            Assert.StartsWith("SQL connection string is required. Supply --connection-string or configure ConnectionStrings:SqlDatabase.", run.Stderr);
        }
        else
        {
            Assert.StartsWith("Secret storage validation summary", run.Stdout);
        }
    }

    /// <summary>
    /// Joins an object's integer property values with spaces in property order, so {a:5,b:2}
    /// becomes "5 2"; a non-numeric value throws.
    /// </summary>
    private static string Counts(JsonElement entity) => string.Join(' ', entity.EnumerateObject().Select(p => p.Value.GetInt32()));

    /// <summary>
    /// Every CLI call targets the test's own schema through --connection-string.
    /// </summary>
    private CliRun Run(string subcommand, params string[] options) =>
        CliRunner.Run(null, null, ["secret-storage", subcommand, "--connection-string", this.connection, .. options]);

    /// <summary>
    /// Adds <paramref name="count"/> workspaces, each with a plaintext secret, an integration, a secret and a
    /// plain setting, an access token and an invite whose token_hash holds the raw token.
    /// </summary>
    private void Fill(int count)
    {
        for (var i = 0; i < count; i++)
        {
            var ws = Guid.NewGuid();
            // The VALUES lists are positional, so they depend on schema.sql's column order; @i
            // gives the suffix, so row 0 gets w-0, i-0, s-0, token-0 and invite-0.
            this.Execute(
                """
                INSERT INTO workspaces VALUES (@ws, 'w-' || @i);
                INSERT INTO integrations VALUES (gen_random_uuid(), @ws, 'i-' || @i);
                INSERT INTO settings VALUES (gen_random_uuid(), @ws, 's-' || @i, true), (gen_random_uuid(), @ws, 'plain', false);
                INSERT INTO access_tokens VALUES (gen_random_uuid(), @ws, 'token-' || @i);
                INSERT INTO invites VALUES (gen_random_uuid(), @ws, 'invite-' || @i);
                """,
                ("ws", ws), ("i", i.ToString()));
        }
    }

    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        // Opens a new connection per call; a single call can run several semicolon-separated
        // statements, as both the schema file and Fill need.
        using var db = new NpgsqlConnection(this.connection);
        db.Open();
        using var command = new NpgsqlCommand(sql, db);
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        command.ExecuteNonQuery();
    }

    private List<string?> Column(string sql)
    {
        using var db = new NpgsqlConnection(this.connection);
        db.Open();
        using var command = new NpgsqlCommand(sql, db);
        using var reader = command.ExecuteReader();
        var values = new List<string?>();
        while (reader.Read())
        {
            // Reads only the first column as text and turns NULL into null, so queries must select
            // a text column, as the ::text cast does for ids.
            values.Add(reader.IsDBNull(0) ? null : reader.GetString(0));
        }

        return values;
    }
}
