/*
 * Runs the "templates" command group of the CLI against the shared stub server and checks exit
 * codes and the exact text on stdout and stderr. Every call goes through Run, which puts
 * "templates" first and the Acme workspace id last. Promotion reads one promotion back from the
 * JSON lifecycle view, so the approve and reject tests can check what the server stored and not
 * just the confirmation line. Exit code 0 means success, 1 a parse error followed by usage text,
 * and 2 a failed server request.
 */
using System.Text.Json;

namespace WelsaTo.Cli.Tests;

public class TemplatesTests
{
    /// <summary>
    /// These promotion ids are passed as --promotion-id and are later looked up again in the
    /// lifecycle JSON to read back the decision.
    /// </summary>
    private const string PendingServiceApi = "2c7d0f3e-5a41-4e8b-9c2d-6b1e0a9f8d31";
    private const string PendingDataPipeline = "4d6f8a0b-2c4e-4f6a-9b1d-3e5f7a9c1e3f";

    /// <summary>
    /// The workspace option is appended after the caller's arguments, so every test targets the
    /// same workspace without repeating it.
    /// </summary>
    private static CliRun Run(params string[] args) =>
        StubServer.Instance.Run(["templates", .. args, "--workspace-id", StubServer.AcmeWorkspace]);

    /// <summary>
    /// Single throws when the id is missing or appears twice, which fails the test instead of
    /// checking the wrong promotion.
    /// </summary>
    private static JsonElement Promotion(string template, string promotionId)
    {
        return CliRunner.Json(Run("lifecycle", "show", "--template", template, "--output", "json")).GetProperty("promotions").EnumerateArray()
            .Single(p => p.GetProperty("promotionId").GetString() == promotionId);
    }

    [Fact]
    public void DashboardExport_ShowsWorkspaceTotalsAndAdoptionPerTeam()
    {
        var run = Run("dashboard", "export");

        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith("Workspace templates: 3 total", run.Stdout);
        Assert.Contains("Successful installs: 3, Failed installs: 2", run.Stdout);
        Assert.Contains("Tasks created: 26, Tasks completed: 20", run.Stdout);
        // The columns are separated by \s+, so the row is checked value by value in column order
        // whatever the padding widths are.
        Assert.Matches(@"Platform Engineering\s+4\s+2\s+3\s+2\s+1\s+2\s+2\s+21\s+17", run.Stdout);
        Assert.Matches(@"Web\s+1\s+0\s+0\s+0\s+0\s+0\s+0\s+0\s+0", run.Stdout);
    }

    [Theory]
    [InlineData("DATA", "\"Data, Analytics\",Pipelines and reporting.,2,1,1,1,1,1,0,5,3")]
    [InlineData("nobody", null)]
    public void DashboardExport_TeamFilterKeepsTeamsWhoseNameContainsIt(string team, string? row)
    {
        // The uppercase "DATA" still selects the team named "Data, Analytics", so the filter
        // ignores case.
        var run = Run("dashboard", "export", "--output", "csv", "--team", team);

        Assert.Equal(0, run.ExitCode);
        // Skip(1) drops the CSV header, and Split(',', 2)[1] drops the first column and keeps the
        // rest intact, including the quoted name with its comma. TrimEnd removes a trailing \r
        // when lines end in CRLF.
        var rows = run.Stdout.Trim().Split('\n').Skip(1).Select(r => r.Split(',', 2)[1].TrimEnd('\r'));
        // A filter that matches no team yields only the header, so the row sequence must be empty
        // rather than missing.
        Assert.Equal(row is null ? [] : [row], rows);
    }

    [Fact]
    public void LifecycleShow_ListsApprovedVersionsAndPromotionsWithDecisionAndDiff()
    {
        var run = Run("lifecycle", "show", "--template", "service-api");

        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith("Template: service-api", run.Stdout);
        Assert.Contains("  - Approved 1.0.0 | Activated: ", run.Stdout);
        Assert.Contains(" by ana | Notes: First release.", run.Stdout);
        Assert.Contains("State: Rejected | Requested: ", run.Stdout);
        Assert.Contains("      Notes: Needs a review first.", run.Stdout);
        Assert.Contains("        • integrations (github) => Removed - Replaced by GitLab.", run.Stdout);
    }

    [Fact]
    public void LifecycleApprove_DecidesThePromotionAndActivatesItsVersion()
    {
        var run = Run("lifecycle", "approve", "--template", "service-api", "--promotion-id", PendingServiceApi, "--reviewer", "alice");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal("Promotion approved.", run.Stdout.Trim());
        var promotion = Promotion("service-api", PendingServiceApi);
        // State reads back as the number 1 once the promotion has been approved; the rejected case
        // below reads back as 2.
        Assert.Equal(1, promotion.GetProperty("state").GetInt32());
        Assert.Equal("alice", promotion.GetProperty("decidedBy").GetString());
        var show = Run("lifecycle", "show", "--template", "service-api");
        Assert.Contains("  - Approved 1.2.0 | Activated: ", show.Stdout);
    }

    [Fact]
    public void LifecycleReject_DecidesThePromotionWithTheNotes()
    {
        var run = Run("lifecycle", "reject", "--template", "data-pipeline", "--promotion-id", PendingDataPipeline,
            "--reviewer", "bob", "--notes", "Costs not agreed.");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal("Promotion rejected.", run.Stdout.Trim());
        var promotion = Promotion("data-pipeline", PendingDataPipeline);
        Assert.Equal(2, promotion.GetProperty("state").GetInt32());
        Assert.Equal("Costs not agreed.", promotion.GetProperty("decisionNotes").GetString());
        var show = Run("lifecycle", "show", "--template", "data-pipeline");
        // Only the text before "Promotions:" is checked, so 1.0.0 must not appear among the
        // approved versions after a rejection, while it may still appear in the promotion history.
        Assert.DoesNotContain("1.0.0", show.Stdout.Split("Promotions:")[0]);
    }

    [Theory]
    [InlineData("404 NotFound", "show", "--template", "no-such-template")]
    public void Lifecycle_UnknownTemplateFailsWithExit2(string status, params string[] args)
    {
        var run = Run(["lifecycle", .. args]);

        Assert.Equal(2, run.ExitCode);
        Assert.StartsWith($"Template lifecycle request failed with {status}.", run.Stderr);
    }

    [Theory]
    [InlineData("--notes is required when rejecting a promotion.", "lifecycle", "reject", "--template", "service-api", "--promotion-id", PendingServiceApi, "--reviewer", "alice")]
    [InlineData("Unsupported output format 'xml'.", "dashboard", "export", "--output", "xml")]
    public void ParseErrors_PrintMessageAndUsageAndExit1(string message, params string[] args)
    {
        var run = Run(args);

        Assert.Equal(1, run.ExitCode);
        // Line endings are normalised so the message must be followed directly by the usage block
        // on any platform.
        Assert.StartsWith(message + "\nUsage:", run.Stderr.ReplaceLineEndings("\n"));
        // A parse error writes nothing to stdout.
        Assert.Equal("", run.Stdout.Trim());
    }
}
