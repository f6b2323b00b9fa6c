/*
 * Runs the clarifier and outcome-learning proposals commands through the shared StubServer against
 * the AcmeWorkspace seed, checking exit codes, table text, JSON fields and error messages. Tests
 * that change state each use their own seeded task or proposal id, since a second start or
 * decision on the same item is refused with 409. The helpers add --workspace-id to every run, and
 * Start fills in all the options a clarifier start needs. JSON output carries enums as numbers, so
 * the tests pair each number with the name the table shows, such as status 0 with
 * AwaitingResponse.
 */
using System.Text.Json;

namespace WelsaTo.Cli.Tests;

public class ClarifierOutcomeLearningTests
{
    // Seeded clarifier tasks of Acme, one per test that opens a clarifier.
    private const string StartTask = "c1a2b3c4-0001-4d5e-8f70-1a2b3c4d5e01";
    /// <summary>
    /// Opened only by the respond test.
    /// </summary>
    private const string RespondTask = "c1a2b3c4-0002-4d5e-8f70-1a2b3c4d5e02";
    /// <summary>
    /// Opened only by the resolve test, which closes it.
    /// </summary>
    private const string ResolveTask = "c1a2b3c4-0003-4d5e-8f70-1a2b3c4d5e03";

    // Seeded proposals of Acme, pending at start; StillPending is never changed by a test.
    private const string ApproveProposal = "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e5f";
    private const string StillPending = "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e61";

    /// <summary>
    /// Puts --workspace-id after the given args.
    /// </summary>
    private static CliRun Clarifier(params string[] args) =>
        StubServer.Instance.Run(["clarifier", .. args, "--workspace-id", StubServer.AcmeWorkspace]);

    // The workspace follows the subcommand, so a later --workspace-id in args overrides it.
    private static CliRun Proposals(params string[] args) =>
        StubServer.Instance.Run(["outcome-learning", "proposals", args[0], "--workspace-id", StubServer.AcmeWorkspace, .. args[1..]]);

    /// <summary>
    /// Fixed start options; the channel slack shows up again in later respond and resolve output.
    /// </summary>
    private static CliRun Start(string task, params string[] extra) =>
        Clarifier(["start", "--task-id", task, "--summary", "Need DB", "--prompt", "Which DB?", "--channel", "slack", "--trigger", "ambiguity", .. extra]);

    [Fact]
    public void ClarifierStart_OpensItWithItsQuestions_AndGetShowsIt()
    {
        // Before start the task has no clarifier: get gets 404, which is exit 2.
        var before = Clarifier("get", "--task-id", StartTask);
        Assert.Equal(2, before.ExitCode);
        Assert.StartsWith("Clarifier request failed with 404 NotFound.", before.Stderr);

        // Three questions are given, two differing only in case, and two are listed, so duplicates
        // are dropped ignoring case with the first spelling kept; the key=value metadata prints as
        // "  source: planner".
        var run = Start(StartTask, "--question", "Postgres or MySQL?", "--question", "postgres or mysql?", "--question", "Which version?", "--prompt-metadata", "source=planner");

        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith("Clarifier State", run.Stdout);
        Assert.Contains("Status: AwaitingResponse", run.Stdout);
        Assert.Contains("Questions:\n  - Postgres or MySQL?\n  - Which version?\n", run.Stdout);
        Assert.Contains("  source: planner", run.Stdout);
        // CliRunner.Json parses a JSON run's stdout; status 0 matches the AwaitingResponse shown
        // above, and start leaves one transcript entry, of type 0.
        var state = CliRunner.Json(Clarifier("get", "--task-id", StartTask, "--output", "json"));
        Assert.Equal(0, state.GetProperty("status").GetInt32());
        Assert.Equal("Which DB?", state.GetProperty("promptBody").GetString());
        Assert.Equal(0, Assert.Single(state.GetProperty("transcript").EnumerateArray()).GetProperty("type").GetInt32());

        // Starting the same task again is a 409, exit 2.
        var again = Start(StartTask);
        Assert.Equal(2, again.ExitCode);
        Assert.StartsWith("Clarifier request failed with 409 Conflict.", again.Stderr);
    }

    [Fact]
    public void ClarifierRespond_AppendsTheAnswerToTheTranscript_AndMovesTheStatusOn()
    {
        Assert.Equal(0, Start(RespondTask).ExitCode);

        // The message has a newline, which the table shows as ↵ on one line; the actor prints as
        // "display name (id)".
        var run = Clarifier("respond", "--task-id", RespondTask, "--message", "Postgres 16\nplease", "--responder", "alice", "--responder-name", "Alice");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Status: Responded", run.Stdout);
        Assert.Contains("  [2] Response @", run.Stdout);
        // The response is transcript entry [2], below it the actor, channel and message lines.
        Assert.Contains("      Actor: Alice (alice)\n      Channel: slack\n      Message:\n        Postgres 16↵please", run.Stdout);
        var state = CliRunner.Json(Clarifier("get", "--task-id", RespondTask, "--output", "json"));
        // The transcript now holds types 0 then 1, and lastResponseAt has been set.
        Assert.Equal([0, 1], state.GetProperty("transcript").EnumerateArray().Select(t => t.GetProperty("type").GetInt32()));
        Assert.NotEqual(JsonValueKind.Null, state.GetProperty("lastResponseAt").ValueKind);
    }

    [Fact]
    public void ClarifierResolve_ClosesItWithTheOutcome_AndRefusesLaterChanges()
    {
        Assert.Equal(0, Start(ResolveTask).ExitCode);

        // Outcome escalated moves the status to Escalated; in JSON that is status 3 and resolution
        // outcome 1.
        var run = Clarifier("resolve", "--task-id", ResolveTask, "--outcome", "escalated", "--notes", "Needs a DBA", "--follow-up", "Handed to the DBA team");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Status: Escalated", run.Stdout);
        Assert.Contains("Resolution:", run.Stdout);
        Assert.Contains("Outcome: Escalated", run.Stdout);
        Assert.Contains("Follow-up:\nHanded to the DBA team\nChannel: slack", run.Stdout);
        var state = CliRunner.Json(Clarifier("get", "--task-id", ResolveTask, "--output", "json"));
        Assert.Equal(3, state.GetProperty("status").GetInt32());
        Assert.Equal(1, state.GetProperty("resolution").GetProperty("outcome").GetInt32());

        // Once resolved, both respond and another resolve are refused with 409, exit 2.
        var respond = Clarifier("respond", "--task-id", ResolveTask, "--message", "late");
        var resolve = Clarifier("resolve", "--task-id", ResolveTask, "--outcome", "completed");
        Assert.Equal((2, 2), (respond.ExitCode, resolve.ExitCode));
        Assert.StartsWith("Clarifier request failed with 409 Conflict.", respond.Stderr);
        Assert.StartsWith("Clarifier request failed with 409 Conflict.", resolve.Stderr);
    }

    /// <summary>
    /// The first two rows fail CLI validation with exit 1; the third is an unseeded task id, which
    /// gets the server's 404 and exit 2.
    /// </summary>
    [Theory]
    [InlineData(1, "--outcome is required when resolving a clarifier.", "resolve", "--task-id", StartTask)]
    [InlineData(1, "Unsupported resolution outcome. Use completed, escalated, or cancelled.", "resolve", "--task-id", StartTask, "--outcome", "done")]
    [InlineData(2, "Clarifier request failed with 404 NotFound.", "start", "--task-id", "11111111-2222-3333-4444-555555555555", "--summary", "s", "--prompt", "p", "--channel", "c", "--trigger", "t")]
    public void Clarifier_BadInputOrUnknownTask_IsRefused(int exitCode, string message, params string[] args)
    {
        // Clarifier adds the workspace id to each row's args.
        var run = Clarifier(args);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.StartsWith(message, run.Stderr);
    }

    [Fact]
    public void ProposalsList_ShowsTheWorkspacesProposals_FilteredByStatus()
    {
        // Without --status every state is listed, superseded included; lab-agent is not among this
        // workspace's rows.
        var all = Proposals("list");
        // The capitalised "Rejected" is accepted as a filter; another test passes lowercase
        // "approved".
        var rejected = Proposals("list", "--status", "Rejected");

        Assert.Equal(0, all.ExitCode);
        Assert.StartsWith("Outcome Learning Proposals", all.Stdout);
        // Rows are fixed-width: id, padded agent, padded action, status, two numbers as shown, and
        // a UTC time as "yyyy-MM-dd HH:mm:ssZ".
        Assert.Contains($"{StillPending} triage-agent       add-label-rule       pending    +0.10 0.71 2025-03-03 08:15:00Z", all.Stdout);
        Assert.Contains("7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e65 triage-agent       drop-label-rule      superseded", all.Stdout);
        Assert.DoesNotContain("lab-agent", all.Stdout);
        Assert.Equal(0, rejected.ExitCode);
        Assert.Contains("7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e64 review-agent", rejected.Stdout);
        Assert.DoesNotContain(StillPending, rejected.Stdout);
    }

    [Fact]
    public void ProposalsApprove_ChangesItsStatus_ListShowsIt_AndASecondDecisionIsRefused()
    {
        // The reason's surrounding spaces are trimmed, both in the output and in the stored
        // statusReason.
        var run = Proposals("approve", "--proposal-id", ApproveProposal, "--reason", "  Looks good ");

        Assert.Equal(0, run.ExitCode);
        Assert.Equal($"Proposal approved.\nProposal: {ApproveProposal}\nAgent: planner-agent\nAction: raise-threshold\nStatus: approved\nReason: Looks good", run.Stdout.Trim());
        // The approved row is looked up by id in the JSON list filtered by status approved;
        // statusUpdatedBy holds the subject recorded as deciding.
        var listed = CliRunner.Json(Proposals("list", "--status", "approved", "--output", "json")).GetProperty("proposals").EnumerateArray()
            .Single(p => p.GetProperty("id").GetString() == ApproveProposal);
        Assert.Equal("approved", listed.GetProperty("status").GetString());
        Assert.Equal("Looks good", listed.GetProperty("statusReason").GetString());
        Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", listed.GetProperty("statusUpdatedBy").GetString());

        // A decided proposal refuses any further decision, giving exit 2 with "only pending
        // proposals can be changed".
        var again = Proposals("reject", "--proposal-id", ApproveProposal);
        Assert.Equal(2, again.ExitCode);
        Assert.Contains("only pending proposals can be changed", again.Stderr);
    }

    /// <summary>
    /// Each row uses its own pending proposal, apart from ApproveProposal and StillPending, and
    /// checks that the list filtered by the new status includes it.
    /// </summary>
    [Theory]
    [InlineData("reject", "rejected", "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e60")]
    [InlineData("expire", "expired", "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e62")]
    public void ProposalsRejectOrExpire_ChangesItsStatus(string action, string status, string proposal)
    {
        var run = Proposals(action, "--proposal-id", proposal);

        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith($"Proposal {status}.", run.Stdout);
        Assert.Contains($"Status: {status}", run.Stdout);
        Assert.Contains(proposal, Proposals("list", "--status", status).Stdout);
    }

    /// <summary>
    /// Missing --proposal-id and an unsupported status are exit 1; an unknown id is exit 2, and its
    /// expected text begins with a quote, so the reply body is printed as a JSON string.
    /// </summary>
    [Theory]
    [InlineData(1, "--proposal-id is required for approve, reject, or expire.", "approve")]
    [InlineData(1, "Status 'archived' is not supported. Use pending, approved, rejected, superseded, or expired.", "list", "--status", "archived")]
    [InlineData(2, "\"Proposal 7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e66 was not found", "approve", "--proposal-id", "7c1d2e3f-4a5b-4c6d-8e9f-0a1b2c3d4e66")]
    public void Proposals_BadInputOrUnknownId_IsRefused(int exitCode, string message, params string[] args)
    {
        var run = Proposals(args);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.StartsWith(message, run.Stderr);
    }

    /// <summary>
    /// The CLI is pointed at NullJsonServer through WELSATO__API__BASE_URL instead of the stub, and
    /// the server is disposed when the test ends.
    /// </summary>
    [Fact]
    public void NullReply_IsAnEmptyPayloadError_ButAnEmptyProposalList()
    {
        using var server = new NullJsonServer();
        var env = new Dictionary<string, string?> { ["WELSATO__API__BASE_URL"] = server.BaseUrl };

        var get = StubServer.Instance.Run(env, "clarifier", "get", "--task-id", StartTask, "--workspace-id", StubServer.AcmeWorkspace);
        var approve = StubServer.Instance.Run(env, "outcome-learning", "proposals", "approve", "--proposal-id", StillPending, "--workspace-id", StubServer.AcmeWorkspace);
        var list = StubServer.Instance.Run(env, "outcome-learning", "proposals", "list", "--workspace-id", StubServer.AcmeWorkspace);

        // Get and approve treat the null reply as an empty payload and exit 2, while list takes it
        // as no proposals and exits 0 with "No proposals found."
        Assert.Equal((2, 2, 0), (get.ExitCode, approve.ExitCode, list.ExitCode));
        Assert.StartsWith("Clarifier request returned an empty payload.", get.Stderr);
        Assert.StartsWith("Outcome learning request returned an empty payload.", approve.Stderr);
        Assert.Equal("No proposals found.", list.Stdout.Trim());
    }
}
