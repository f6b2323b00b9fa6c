/*
 * Runs the marketplace reviews, marketplace listings execution, mcp agents and incidents
 * integration commands against StubServer, most of them through a Run helper that appends the Acme
 * workspace id. Review ids are GUID-shaped strings made from one repeated digit, and JSON results
 * are reduced to id lists by Ids for sequence comparison. Theories pair an exit code with an error
 * fragment: 1 for argument errors found before any request and 2 for errors returned by the
 * server. The incident export test instead calls CliRunner.Run with environment variables and a
 * temp working directory, so the CSV lands somewhere it can read back.
 */
using System.Text;

namespace WelsaTo.Cli.Tests;

public class MarketplaceMcpIncidentsTests
{
    /// <summary>
    /// Every call gets the Acme workspace id last, after the caller's own arguments.
    /// </summary>
    private static CliRun Run(params string[] args) =>
        StubServer.Instance.Run([.. args, "--workspace-id", StubServer.AcmeWorkspace]);

    /// <summary>
    /// Builds an 8-4-4-4-12 id from one digit, e.g. '5' gives
    /// "55555555-5555-5555-5555-555555555555".
    /// </summary>
    private static string Review(char digit) => string.Join('-', new string(digit, 8), new string(digit, 4), new string(digit, 4), new string(digit, 4), new string(digit, 12));

    /// <summary>
    /// Parses stdout as JSON and returns the string at the id key of each element of the named
    /// array; an empty property name means the root itself is the array.
    /// </summary>
    private static IEnumerable<string> Ids(CliRun run, string property, string id)
    {
        var root = CliRunner.Json(run);
        return (property == "" ? root : root.GetProperty(property)).EnumerateArray().Select(e => e.GetProperty(id).GetString()!);
    }

    [Fact]
    public void ReviewsList_FiltersByStatus()
    {
        // The status filter accepts lower case here and upper case below.
        Assert.Equal([Review('5')], Ids(Run("marketplace", "reviews", "list", "--status", "approved", "--output", "json"), "reviews", "id"));

        var pending = Run("marketplace", "reviews", "list", "--status", "PENDING");
        Assert.Equal(0, pending.ExitCode);
        Assert.StartsWith("Marketplace Reviews", pending.Stdout);
        // The regex allows any run of padding spaces between the table columns.
        Assert.Matches($"{Review('4')} {StubServer.AcmeWorkspace} +Pending", pending.Stdout);
        Assert.DoesNotContain(Review('5'), pending.Stdout);
        Assert.DoesNotContain(Review('6'), pending.Stdout);
    }

    [Fact]
    public void ReviewsGet_ShowsTheReview()
    {
        var run = Run("marketplace", "reviews", "get", "--review-id", Review('6'));

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Listing: Ticket Triage (ticket-triage)", run.Stdout);
        Assert.Contains("Status: ChangesRequested", run.Stdout);
        Assert.Contains("Notes: Describe the data it stores.", run.Stdout);
    }

    [Theory]
    [InlineData("approve", '1', "Review approved.", "Approved")]
    public void ReviewDecision_ChangesStatusOnceOnly(string action, char review, string message, string status)
    {
        var run = Run("marketplace", "reviews", action, "--review-id", Review(review), "--notes", "Checked by the tests");

        Assert.Equal(0, run.ExitCode);
        // Line endings are normalized so the exact newline after the message holds on every
        // platform.
        Assert.StartsWith($"{message}\n", run.Stdout.ReplaceLineEndings("\n"));
        var get = Run("marketplace", "reviews", "get", "--review-id", Review(review));
        Assert.Contains($"Status: {status}", get.Stdout);
        Assert.Contains("Reviewer: reviewer@acme.example", get.Stdout);
        Assert.Contains("Notes: Checked by the tests", get.Stdout);

        var again = Run("marketplace", "reviews", action, "--review-id", Review(review), "--notes", "Again");
        // Deciding a review that is no longer pending is a server-side refusal, so it exits 2.
        Assert.Equal(2, again.ExitCode);
        Assert.Contains($"is already {status}; only pending reviews can be decided.", again.Stderr);
    }

    [Theory]
    [InlineData(2, "was not found.", "get", "--review-id", "99999999-9999-9999-9999-999999999999")]
    [InlineData(2, "Notes are required when requesting changes.", "request-changes", "--review-id", "44444444-4444-4444-4444-444444444444")]
    [InlineData(1, "--review-id is required for this command.", "approve")]
    [InlineData(1, "Status 'open' is not supported.", "list", "--status", "open")]
    public void Reviews_ErrorPaths(int exitCode, string error, params string[] args)
    {
        var run = Run(["marketplace", "reviews", .. args]);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(error, run.Stderr);
        // Every failure, whichever exit code, must leave stdout empty.
        Assert.Equal("", run.Stdout);
    }

    [Fact]
    public void ListingExecutionUpdate_StoresAndReturnsSettings()
    {
        // The tenant id is the same workspace id that Run also appends.
        var run = Run("marketplace", "listings", "execution", "update", "--tenant-id", StubServer.AcmeWorkspace, "--listing-id", "lst-1",
            "--containerized", "true", "--default-runtime", "python3.12", "--sandbox-notes", "No outbound network");

        Assert.Equal(0, run.ExitCode);
        // The whole stdout is compared, so labels, order and the "True" spelling of the flag all
        // matter.
        Assert.Equal(
            "Listing execution updated.\nListing: Code Review Bot (code-review-bot)\nContainerized: True\nDefault Runtime: python3.12\nSandbox Notes: No outbound network\n",
            run.Stdout.ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData(1, "--containerized requires 'true' or 'false'.", "lst-1", "--containerized", "maybe")]
    [InlineData(1, "Containerization flag is required.", "lst-1")]
    [InlineData(2, "Listing 'lst-7' was not found", "lst-7", "--containerized", "true")]
    [InlineData(2, "Runtime 'ruby3' is not offered by listing 'lst-2'. Use dotnet10, python3.12.", "lst-2", "--containerized", "true", "--default-runtime", "ruby3")]
    public void ListingExecutionUpdate_ErrorPaths(int exitCode, string error, string listing, params string[] args)
    {
        var run = Run(["marketplace", "listings", "execution", "update", "--listing-id", listing, .. args]);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(error, run.Stderr);
    }

    [Fact]
    public void McpAgentsList_PrintsRegistryTable()
    {
        var run = Run("mcp", "agents", "list");

        Assert.Equal(0, run.ExitCode);
        // Rows are matched with regexes that allow column padding, and an agent without repository
        // types shows "(none)".
        Assert.StartsWith("Found 5 agent(s).", run.Stdout);
        Assert.Matches(@"Docs Writer +documentation +\(none\) +mcp-docs-writer", run.Stdout);
        Assert.Matches(@"Code Reviewer +code-review, lint +github, azure-repos +mcp-code-reviewer", run.Stdout);
    }

    [Theory]
    [InlineData("mcp-code-reviewer,mcp-security-scanner", "--capability", "code-review")]
    [InlineData("mcp-code-reviewer,mcp-security-scanner,mcp-test-author", "--repository-type", "GitHub")]
    [InlineData("mcp-release-manager", "--capability", "documentation", "--repository-type", "azure-repos")]
    public void McpAgentsList_FiltersByCapabilityAndRepositoryType(string expected, params string[] filters)
    {
        // Expected ids are compared as an ordered sequence, so the JSON order counts.
        var run = Run(["mcp", "agents", "list", "--output", "json", .. filters]);

        Assert.Equal(expected.Split(','), Ids(run, "", "Id"));
    }

    [Theory]
    [InlineData(1, "Unsupported output format. Use 'table' or 'json'.", "--output", "yaml")]
    [InlineData(2, "OpenMCP registry request failed with 401 Unauthorized.", "--access-token", "not-a-token")]
    public void McpAgentsList_ErrorPaths(int exitCode, string error, params string[] args)
    {
        var run = Run(["mcp", "agents", "list", .. args]);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(error, run.Stderr);
    }

    [Fact]
    public void IncidentsSummary_CountsWindowAndFilters()
    {
        var table = Run("incidents", "integration", "summary", "--output", "table");
        Assert.Equal(0, table.ExitCode);
        // The three totals must be the first three lines, in this order.
        Assert.StartsWith("Guardrail denials: 3\nMissing PAT scopes: 2\nConfiguration exports: 1\n", table.Stdout.ReplaceLineEndings("\n"));
        Assert.Matches(@"AzureDevOps +2 +1 +0", table.Stdout);
        Assert.Matches(@"ABC +3 +1 +0", table.Stdout);

        var filtered = Run("incidents", "integration", "summary", "--provider", "azure-devops", "--project-key", "ABC", "--hours", "24");
        // No --output is passed here, yet stdout is parsed as JSON.
        var summary = CliRunner.Json(filtered);
        // The provider is given as "azure-devops" but reported as "AzureDevOps", and the project
        // and 24-hour filters narrow the counts.
        Assert.Equal(2, summary.GetProperty("guardrailDenials").GetInt32());
        Assert.Equal(0, summary.GetProperty("missingScopeFailures").GetInt32());
        Assert.Equal(["AzureDevOps"], summary.GetProperty("byProvider").EnumerateArray().Select(r => r.GetProperty("key").GetString()));
    }

    [Fact]
    public void IncidentsExport_WritesCsvNamedByServerOrFileOption()
    {
        var dir = Directory.CreateTempSubdirectory("welsato-incidents-").FullName;
        // The API address, token and a profile file in the temp folder come from WELSATO__
        // variables, as CliRunner.Run strips inherited ones first.
        var env = new Dictionary<string, string?>
        {
            ["WELSATO__API__BASE_URL"] = StubServer.Instance.BaseUrl,
            ["WELSATO__ACCESS__TOKEN"] = StubServer.AcmeToken,
            ["WELSATO__PROFILE__FILE"] = Path.Combine(dir, "config.json")
        };

        var named = CliRunner.Run(env, dir, "incidents", "integration", "export", "--workspace-id", StubServer.AcmeWorkspace);
        Assert.Equal(0, named.ExitCode);
        // With no --file the name comes from the server and is written relative to the working
        // directory; it contains 168h though no --hours was passed.
        Assert.Contains("Export written to integration-incidents-acme-168h.csv", named.Stdout);
        var bytes = File.ReadAllBytes(Path.Combine(dir, "integration-incidents-acme-168h.csv"));
        // The file starts with the UTF-8 byte order mark EF BB BF.
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        // Seven nonblank lines: the header plus six incident rows.
        Assert.Equal(7, Encoding.UTF8.GetString(bytes[3..]).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);

        // The "nested" folder does not exist, so the export must create it.
        var file = Path.Combine(dir, "nested", "jira.csv");
        var jira = CliRunner.Run(env, dir, "incidents", "integration", "export", "--provider", "jira", "--file", file, "--workspace-id", StubServer.AcmeWorkspace);
        Assert.Equal(0, jira.ExitCode);
        Assert.Contains($"Export written to {file}", jira.Stdout);
        var lines = File.ReadAllLines(file);
        // The mark is trimmed because File.ReadAllLines does not remove it from the first line
        // when it reads as U+FEFF.
        Assert.Equal("occurredAtUtc,provider,projectKey,kind,detail", lines[0].TrimStart('\uFEFF'));
        Assert.Equal(3, lines.Skip(1).Count(l => l.Contains(",Jira,")));
        // A detail containing a comma must be wrapped in double quotes so it stays one CSV field.
        Assert.Contains(lines, l => l.EndsWith(",Jira,ABC,guardrail-denial,\"Agent tried to close an epic, which policy forbids.\""));
    }

    [Theory]
    [InlineData(1, "--provider must be Jira or AzureDevOps.", "summary", "--provider", "5")]
    [InlineData(1, "--output is only supported for summary.", "export", "--output", "json")]
    [InlineData(1, "--hours requires a positive integer value.", "summary", "--hours", "abc")]
    public void Incidents_ErrorPaths(int exitCode, string error, params string[] args)
    {
        // All three are argument errors and exit 1 before any request is sent.
        var run = Run(["incidents", "integration", .. args]);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(error, run.Stderr);
    }
}
