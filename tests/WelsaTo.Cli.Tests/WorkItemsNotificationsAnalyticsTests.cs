/*
 * Runs the work item transition, notification routing, reviewer-coaching and analytics commands of
 * the CLI against the shared stub server and checks exit codes, stdout and stderr. Run passes an
 * environment dictionary along with the arguments and sets the Acme workspace only when the caller
 * has not set one, so a test can swap the token or workspace through environment variables.
 * TempFile provides rule files and export targets under a fresh temporary directory. Several tests
 * change stub state, such as applying a transition or saving routing rules, and then read it back
 * with a second command to prove the change was kept.
 */
using System.Text.Json;

namespace WelsaTo.Cli.Tests;

public class WorkItemsNotificationsAnalyticsTests
{
    /// <summary>
    /// A second workspace, used only for the access-failure cases at the end.
    /// </summary>
    private const string GlobexWorkspace = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

    private static CliRun Run(params string[] args) => Run([], args);

    private static CliRun Run(Dictionary<string, string?> env, params string[] args)
    {
        // TryAdd keeps a workspace the caller already supplied, which NonSuccessAnswers relies on
        // to target Globex or an unknown workspace.
        env.TryAdd("WELSATO__WORKSPACE__ID", StubServer.AcmeWorkspace);
        return StubServer.Instance.Run(env, args);
    }

    /// <summary>
    /// The name may include a subfolder, as in nested/coaching.csv, so the parent directory is
    /// created first. When content is null no file is written, which gives a path that does not
    /// exist yet, used for the missing-file case and for export targets.
    /// </summary>
    private static string TempFile(string name, string? content = null)
    {
        var path = Path.Combine(CliRunner.TempPath("welsato-"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (content is not null)
        {
            File.WriteAllText(path, content);
        }

        return path;
    }

    [Fact]
    public void Transitions_ApplyMovesTheItem_AndTheNextListOffersTheNewStatusTransitions()
    {
        var before = Run("workitems", "transitions", "list", "--project-key", "OPS", "--work-item-id", "OPS-30");
        Assert.Equal(0, before.ExitCode);
        Assert.Contains("- Send to Review (41) -> In Review", before.Stdout);

        // Apply uses "ops" and "send to review", while list printed "OPS" and "Send to Review", so
        // the project key and the transition name are matched ignoring case.
        var apply = Run("workitems", "transitions", "apply", "--project-key", "ops", "--work-item-id", "OPS-30", "--transition", "send to review", "--comment", "ready");
        Assert.Equal(0, apply.ExitCode);
        Assert.Contains("Transition applied. Updated status: In Review", apply.Stdout);

        var after = Run("workitems", "transitions", "list", "--project-key", "OPS", "--work-item-id", "OPS-30", "--output", "json");
        // The transition objects in this JSON use the PascalCase property "Name".
        var names = JsonDocument.Parse(after.Stdout).RootElement.GetProperty("transitions").EnumerateArray().Select(t => t.GetProperty("Name").GetString());
        // After the move to In Review, the next list offers exactly these three transitions in
        // this order instead of Send to Review.
        Assert.Equal(["Block", "Done", "Request Changes"], names);
    }

    [Theory]
    [InlineData("WEB-3", "Start Progress", 2, "Transition apply failed with status 409 (Conflict).", "not allowed from status 'Blocked'. Allowed: Unblock.")]
    [InlineData("OPS-7", null, 1, "--transition is required for apply.", "Usage:")]
    public void Transitions_RefusedOrIncompleteApply_ChangesNothing(string item, string? transition, int exitCode, string message, string detail)
    {
        // The project key is the item prefix, for example "WEB-3" gives "WEB".
        string[] args = ["workitems", "transitions", "apply", "--project-key", item.Split('-')[0], "--work-item-id", item];
        // With no transition the option is left out entirely, which takes the parse-error path
        // with exit 1 instead of a server call.
        var run = Run(transition is null ? args : [.. args, "--transition", transition]);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(message, run.Stderr);
        Assert.Contains(detail, run.Stderr);
        // For the refused WEB-3 move, the item must still be Blocked, so the list still offers
        // only the Unblock transition.
        if (item == "WEB-3")
        {
            Assert.Contains("- Unblock (31) -> In Progress", Run("workitems", "transitions", "list", "--project-key", "WEB", "--work-item-id", item).Stdout);
        }
    }

    [Fact]
    public void Routing_ApplySavesTheRules_AndTheNextExportShowsThem()
    {
        // Platforms are given both as the name "Teams" and as the number 3, which the export shows
        // as Webhook. A route with no recipients shows as workspace defaults, suppress shows as
        // suppressed, and null routes fall back to catalog defaults.
        var file = TempFile("rules.json", """
            {"rules":[{"eventId":"incident.opened","incidentRoutingTiers":["sev-1"],"routes":[{"platform":"Teams","recipients":["Ops Room"]},{"platform":3,"templateId":"pager"}]},
                      {"eventId":"task.completed","suppress":true},{"eventId":"task.failed","routes":null}]}
            """);

        var apply = Run("notifications", "routing", "apply", "--file", file, "--output", "table");
        Assert.Equal(0, apply.ExitCode);
        Assert.StartsWith("Routing policies updated.", apply.Stdout);

        // The equals form --output=table is accepted as well as the separate-value form.
        var export = Run("notifications", "routing", "export", "--output=table");
        Assert.Equal(0, export.ExitCode);
        Assert.Contains("""
              - Incident Opened (incident.opened) [tiers: sev-1]:
                * Teams: Ops Room
                * Webhook: (workspace defaults) (template: pager)
              - Task Completed (task.completed): suppressed
              - Task Failed (task.failed): catalog defaults
            """.ReplaceLineEndings(), export.Stdout.ReplaceLineEndings());
        // Alongside the rules, the event catalog line still lists that event's default channels.
        Assert.Contains("  - Task Failed (task.failed) [Warning] Channels: Slack, Email", export.Stdout);
    }

    [Fact]
    public void Routing_AnExportedFileAppliedBack_GivesTheSameConfiguration()
    {
        // With no --output the export is JSON, which is parsed below and applied back unchanged.
        var export = Run("notifications", "routing", "export");
        Assert.Equal(0, export.ExitCode);
        var file = TempFile("export.json", export.Stdout);

        var apply = Run("notifications", "routing", "apply", "--file", file);

        Assert.Equal(0, apply.ExitCode);
        // Apply prints the confirmation and then the resulting configuration in the same format,
        // so removing the confirmation must leave exactly the exported text.
        Assert.Equal(export.Stdout.Trim(), apply.Stdout.Replace("Routing policies updated.", "").Trim());
        Assert.Equal(["task.completed", "task.failed", "approval.requested", "incident.opened"],
            JsonDocument.Parse(export.Stdout).RootElement.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("id").GetString()));
    }

    [Theory]
    [InlineData("{\"rules\":[", 1, "Routing rule set JSON is invalid:")]
    [InlineData("  ", 1, "Routing rule set file is empty.")]
    [InlineData("{\"rules\":[{\"eventId\":\"deploy.finished\"}]}", 2, "Notification routing update failed with 400 BadRequest.")]
    public void Routing_InvalidRuleFile_IsRefused(string content, int exitCode, string message)
    {
        var run = Run("notifications", "routing", "apply", "--file", TempFile("rules.json", content));

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(message, run.Stderr);
    }

    [Fact]
    public void Routing_ApplyWithoutFileOrAMissingFile_ExitsOne()
    {
        var noFile = Run("notifications", "routing", "apply");
        Assert.Equal(1, noFile.ExitCode);
        Assert.StartsWith("--file is required when applying routing rules.", noFile.Stderr);

        // The file was never written, so the read fails and the error quotes the full path.
        var missing = TempFile("missing.json");
        var run = Run("notifications", "routing", "apply", "--file", missing);
        Assert.Equal(1, run.ExitCode);
        Assert.StartsWith($"Failed to read routing rule set file '{missing}':", run.Stderr);
    }

    [Fact]
    public void ReviewerCoaching_Export_ComputesTheCsvForTheWindowAndThresholds()
    {
        // The target sits in a subfolder, and success means the CSV was written there and stdout
        // names the file.
        var file = TempFile(Path.Combine("nested", "coaching.csv"));

        var run = Run("reviewer-coaching", "export", "--lookback-days", "365", "--minimum-reviews", "2",
            "--comment-word-threshold", "5", "--response-time-threshold-seconds", "60", "--output-file", file);

        Assert.Equal(0, run.ExitCode);
        Assert.Equal($"Export saved to {file}", run.Stdout.Trim());
        // The expected content uses LF endings and a trailing newline. The advice follows the
        // counts and not only the averages: Dana Kim's average of 7.2 words is above the threshold
        // of 5, yet 3 of 5 comments are short, and the advice is still to write fuller comments.
        Assert.Equal("""
            reviewer,reviews,averageCommentWords,averageResponseSeconds,shortComments,slowResponses,coaching
            Dana Kim,5,7.2,10,3,0,write fuller comments
            Eli Novak,3,10.3,360,1,2,respond sooner
            Gus Lee,2,1.5,5400,2,2,write fuller comments; respond sooner

            """.ReplaceLineEndings("\n"), File.ReadAllText(file));

        // With no options the CSV goes to stdout after an "Export:" line naming a 30-day file. The
        // shorter window gives Eli Novak 2 reviews and leaves Gus Lee out.
        var defaults = Run("reviewer-coaching", "export");
        Assert.StartsWith("Export: reviewer-coaching-acme-30d.csv", defaults.Stdout);
        Assert.Contains("Eli Novak,2,15,90,0,2,respond sooner", defaults.Stdout);
        Assert.DoesNotContain("Gus Lee", defaults.Stdout);
    }

    /// <summary>
    /// The order of precedence is: the option, then REVIEWER_COACHING, then COACHING, then 1. A
    /// non-numeric value such as "many" is skipped, so that row falls through to the default of 1.
    /// An out-of-range "0" is an error with exit 1 rather than a fallback.
    /// </summary>
    [Theory]
    [InlineData("5", "2", null, 0, 5)]
    [InlineData(null, "2", null, 0, 2)]
    [InlineData("many", null, null, 0, 1)]
    [InlineData("5", null, "3", 0, 3)]
    [InlineData("0", null, null, 1, 0)]
    public void ReviewerCoaching_MinimumReviews_FallsBackFromOptionToReviewerCoachingToCoachingToDefault(string? reviewerCoaching, string? coaching, string? option, int exitCode, int expected)
    {
        var env = new Dictionary<string, string?>
        {
            ["WELSATO__REVIEWER_COACHING__MINIMUM_REVIEWS"] = reviewerCoaching,
            ["WELSATO__COACHING__MINIMUM_REVIEWS"] = coaching
        };
        string[] args = ["reviewer-coaching", "export", "--output-format", "json"];

        var run = Run(env, option is null ? args : [.. args, "--minimum-reviews", option]);

        Assert.Equal(exitCode, run.ExitCode);
        if (exitCode == 0)
        {
            var json = JsonDocument.Parse(run.Stdout).RootElement;
            Assert.Equal(expected, json.GetProperty("minimumReviews").GetInt32());
            var rows = json.GetProperty("content").GetString()!.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1);
            // Each data row's second column (reviews) must be at least the minimum in effect,
            // which proves the threshold is applied as well as reported.
            Assert.All(rows, row => Assert.True(int.Parse(row.Split(',')[1]) >= expected));
        }
        else
        {
            Assert.StartsWith("MINIMUM REVIEWS must be between 1 and 1000.", run.Stderr);
        }
    }

    [Fact]
    public void AgentPerformance_Export_FiltersTheSnapshotsInEveryOutput()
    {
        // "PLANN" matches the planner agent, so the agent filter is a substring match that ignores
        // case.
        var table = Run("analytics", "agent-performance", "export", "--agent", "PLANN");
        Assert.Equal(0, table.ExitCode);
        Assert.Contains("planner                  triage                  90%      10%       4%      12%       2%          1      0.25", table.Stdout);
        Assert.Contains("Snapshots returned: 2 (last updated 2025-05-03 10:00:00Z)", table.Stdout);
        Assert.DoesNotContain("builder", table.Stdout);

        var json = Run("analytics", "agent-performance", "export", "--task-type", "REVIEW", "--output", "json");
        var rows = JsonDocument.Parse(json.Stdout).RootElement.EnumerateArray().ToList();
        Assert.Equal(["planner", "reviewer"], rows.Select(r => r.GetProperty("agent").GetString()));
        // A success rate with no value is written as JSON null, not as 0.
        Assert.Equal(JsonValueKind.Null, rows[1].GetProperty("successRate").ValueKind);

        var csv = Run("analytics", "agent-performance", "export", "--agent", "builder", "--output", "csv");
        Assert.Equal(0, csv.ExitCode);
        // CSV gives rates as fractions (0.875) where the table shows percentages, and writes
        // lastUpdated in round-trip ISO form with its offset.
        Assert.Equal(
            ["agent,taskType,totalExecutions,successRate,failureRate,escalationRate,retryRate,overrideRate,averageDurationSeconds,averageCostUsd,lastUpdated",
             "builder,build,80,0.875,0.125,0.05,0.15,0.0375,120,0.4,2025-05-04T16:30:00.0000000+00:00"],
            csv.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [Fact]
    public void AgentMemory_TelemetryIsComputedFromTheRecords()
    {
        var run = Run("analytics", "agent-memory", "telemetry");

        Assert.Equal(0, run.ExitCode);
        // The hit rate is printed with four decimals.
        Assert.Equal("""
            Agent memory telemetry
            ----------------------------
            Total records: 6
            Active records (7d): 3
            Hit rate: 0.3333
            Median retrieval latency (ms): 13.75
            Median persistence latency (ms): 3.75
            """.ReplaceLineEndings(), run.Stdout.Trim().ReplaceLineEndings());
    }

    [Fact]
    public void AgentMemory_RecordsAreFilteredAndLimited_AndANullDomainShowsAsDash()
    {
        var all = Run("analytics", "agent-memory", "records");
        Assert.Equal(0, all.ExitCode);
        // A record with a null domain shows "-" in the table.
        Assert.Contains("6a1f3c2e-1b7d-4e0a-9a51-2c4d8e6f0a13 | builder         | -               | 2025-04-07 08:30:00Z | build, cache", all.Stdout);

        // The tag contains a space and is passed as a single argument. Limit 1 keeps only the
        // first matching record, here the one ending 0a14.
        var tagged = Run("analytics", "agent-memory", "records", "--tag", "release notes", "--limit", "1");
        Assert.Contains("0a14 | builder ", tagged.Stdout);
        Assert.DoesNotContain("0a11", tagged.Stdout);

        // Both the agent id and the search text match regardless of case. The JSON record objects
        // use the PascalCase property "MemoryId".
        var json = Run("analytics", "agent-memory", "records", "--agent-id", "Planner", "--search", "NIGHTLY", "--output", "json");
        Assert.Equal(["6a1f3c2e-1b7d-4e0a-9a51-2c4d8e6f0a12"],
            JsonDocument.Parse(json.Stdout).RootElement.EnumerateArray().Select(r => r.GetProperty("MemoryId").GetString()));

        var limit = Run("analytics", "agent-memory", "records", "--limit", "0");
        // A limit of zero is refused locally with exit 1.
        Assert.Equal(1, limit.ExitCode);
        Assert.StartsWith("--limit must be greater than zero.", limit.Stderr);
    }

    [Theory]
    [InlineData("tok-globex-viewer", GlobexWorkspace, "reviewer-coaching export", "The admin role is required.")]
    [InlineData("tok-globex-viewer", GlobexWorkspace, "notifications routing export", "Notification routing request failed with 403 Forbidden.")]
    [InlineData("tok-acme-admin", GlobexWorkspace, "analytics agent-memory telemetry", "Telemetry request failed with 403 Forbidden.")]
    [InlineData("tok-acme-admin", "00000000-0000-0000-0000-000000000001", "analytics agent-performance export --output csv", "Workspace 00000000-0000-0000-0000-000000000001 was not found.")]
    public void NonSuccessAnswers_ExitTwoWithTheMessage(string token, string workspace, string command, string message)
    {
        // The command string is split on spaces into separate arguments. Setting the workspace
        // here overrides the Acme default that Run would add.
        var run = Run(new() { ["WELSATO__ACCESS__TOKEN"] = token, ["WELSATO__WORKSPACE__ID"] = workspace }, command.Split(' '));

        Assert.Equal(2, run.ExitCode);
        Assert.Contains(message, run.Stderr);
    }
}
