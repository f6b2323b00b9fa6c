/*
 * Runs the CLI through the shared StubServer to test the auth profile commands, auth current and
 * doctor run, checking exit code, stdout and stderr of each run. ProfileFile gives a test its own
 * profile file through an environment override, and Login wraps "auth login" with the options
 * every login needs. The expected exit codes follow one pattern: 0 on success, 1 for validation
 * errors such as a missing token or an unsupported output format, and 2 when a request to the
 * server fails.
 */
namespace WelsaTo.Cli.Tests;

public class AuthDoctorTests
{
    /// <summary>
    /// A second workspace beside StubServer.AcmeWorkspace; doctor run on it reports a failing
    /// check.
    /// </summary>
    private const string GlobexWorkspace = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    private static readonly StubServer Stub = StubServer.Instance;

    /// <summary>
    /// Returns the WELSATO__PROFILE__FILE override pointing at config.json under a path from
    /// CliRunner.TempPath, and hands that path back so the test can read what the CLI wrote.
    /// </summary>
    private static Dictionary<string, string?> ProfileFile(out string path)
    {
        path = Path.Combine(CliRunner.TempPath("welsato-auth-"), "config.json");
        return new Dictionary<string, string?> { ["WELSATO__PROFILE__FILE"] = path };
    }

    /// <summary>
    /// Builds "auth login --profile p --workspace-id w --access-token t" and spreads any extra
    /// options after them; setup calls ignore the returned run.
    /// </summary>
    private static CliRun Login(Dictionary<string, string?> env, string profile, string workspace, string token, params string[] extra) =>
        Stub.Run(env, ["auth", "login", "--profile", profile, "--workspace-id", workspace, "--access-token", token, .. extra]);

    [Fact]
    public void Login_SavesTheProfileFile()
    {
        var env = ProfileFile(out var path);

        // With --set-default the confirmation line ends in "and set as default." and the file gets
        // defaultProfile; the assertions match the raw JSON text, including its ": " spacing.
        var run = Login(env, "acme", StubServer.AcmeWorkspace, "tok-1", "--actor-role", "admin", "--set-default");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal($"Saved profile 'acme' to {path} and set as default.", run.Stdout.Trim());
        var saved = File.ReadAllText(path);
        Assert.Contains("\"defaultProfile\": \"acme\"", saved);
        Assert.Contains("\"accessToken\": \"tok-1\"", saved);
    }

    [Fact]
    public void ProfilesList_And_Use_MarkTheDefaultProfile()
    {
        var env = ProfileFile(out _);
        Login(env, "acme", StubServer.AcmeWorkspace, "tok-1", "--set-default");
        Login(env, "globex", GlobexWorkspace, "tok-2");

        // The upper-case name still finds the profile, and the reply names it as stored, 'globex'.
        var used = Stub.Run(env, "auth", "use", "--profile", "GLOBEX");
        var list = Stub.Run(env, "auth", "profiles", "list");

        Assert.Equal(0, used.ExitCode);
        Assert.StartsWith("Default profile set to 'globex'", used.Stdout);
        // Table rows begin with the profile name and a space; after "auth use" both padded yes/no
        // columns read no for acme and yes for globex, although acme was saved as default.
        var rows = list.Stdout.Split('\n');
        Assert.Contains(rows, r => r.StartsWith("acme ") && r.Contains(" no       no "));
        Assert.Contains(rows, r => r.StartsWith("globex ") && r.Contains(" yes      yes "));

        // An unknown name exits with 1 and prints the message on stderr.
        var unknown = Stub.Run(env, "auth", "use", "--profile", "nosuch");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Equal("Profile 'nosuch' was not found in the CLI profile file.", unknown.Stderr.Trim());
    }

    [Fact]
    public void Current_ShowsTheTokensWorkspaceRolesAndPermissions()
    {
        // With no overrides the run uses StubServer's default environment, which carries an access
        // token, as the next tests show by clearing WELSATO__ACCESS__TOKEN.
        var run = Stub.Run("auth", "current", "--workspace-id", StubServer.AcmeWorkspace);

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Workspace name: Acme Platform", run.Stdout);
        // Roles come under "Roles:" as indented "- " lines; the permission workspace.admin is
        // listed the same way.
        Assert.Contains("Roles:\n  - admin", run.Stdout);
        Assert.Contains("  - workspace.admin", run.Stdout);
    }

    [Fact]
    public void Current_WithRbacSettings_SignsItsOwnToken()
    {
        // The access token is removed, so the CLI must sign its own token from the RBAC key,
        // subject id and comma-separated roles.
        var env = new Dictionary<string, string?>
        {
            ["WELSATO__ACCESS__TOKEN"] = null,
            ["WELSATO__WORKSPACE__ID"] = StubServer.AcmeWorkspace,
            ["WELSATO__RBAC__SIGNING__KEY"] = StubServer.SigningKey,
            ["WELSATO__RBAC__SUBJECT__ID"] = "11111111-2222-3333-4444-555555555555",
            ["WELSATO__RBAC__ROLES"] = "member, viewer"
        };

        var signed = Stub.Run(env, "auth", "current", "--output", "json");
        // The same settings are reused with only the signing key changed, so the key alone causes
        // the 401, which gives exit 2.
        env["WELSATO__RBAC__SIGNING__KEY"] = "not-the-servers-key";
        var wrongKey = Stub.Run(env, "auth", "current");

        Assert.Equal(0, signed.ExitCode);
        Assert.Contains("\"subjectId\": \"11111111-2222-3333-4444-555555555555\"", signed.Stdout);
        Assert.Contains("\"workspace.write\"", signed.Stdout);
        Assert.Equal(2, wrongKey.ExitCode);
        Assert.StartsWith("Auth context request failed with 401 Unauthorized.", wrongKey.Stderr);
    }

    [Fact]
    public void Current_WithoutAnyToken_IsAValidationError()
    {
        // Clearing the token with no RBAC settings leaves nothing to authenticate with, which is
        // exit 1 rather than a request failure.
        var run = Stub.Run(new Dictionary<string, string?> { ["WELSATO__ACCESS__TOKEN"] = null }, "auth", "current", "--workspace-id", StubServer.AcmeWorkspace);

        Assert.Equal(1, run.ExitCode);
        Assert.StartsWith("Access token is required.", run.Stderr);
    }

    [Fact]
    public void DoctorRun_ReportsChecksComputedForTheWorkspace()
    {
        var healthy = Stub.Run("doctor", "run", "--workspace-id", StubServer.AcmeWorkspace);
        // Failing checks don't fail the command: exit stays 0 and the JSON reports isSuccess
        // false, without any accessToken field.
        var issues = Stub.Run("doctor", "run", "--workspace-id", GlobexWorkspace, "--output", "json");

        Assert.Equal(0, healthy.ExitCode);
        Assert.Contains("Status: Healthy", healthy.Stdout);
        Assert.Equal(0, issues.ExitCode);
        Assert.Contains("\"isSuccess\": false", issues.Stdout);
        Assert.DoesNotContain("accessToken", issues.Stdout);
    }

    [Fact]
    public void DoctorRun_UnknownWorkspaceOrBadOutput_Fails()
    {
        // A random GUID is unknown to the stub, so StubState.CheckWorkspace answers 404 "Workspace
        // ... was not found." and the CLI exits with 2.
        var missing = Stub.Run("doctor", "run", "--workspace-id", Guid.NewGuid().ToString());
        var badOutput = Stub.Run("doctor", "run", "--output", "xml");

        Assert.Equal(2, missing.ExitCode);
        Assert.EndsWith("was not found.", missing.Stderr.Trim());
        Assert.Equal(1, badOutput.ExitCode);
        Assert.StartsWith("Unsupported output format. Use 'table' or 'json'.", badOutput.Stderr);
    }
}
