/*
 * Drives the status, feedback, tasks heartbeat and ensembles invoke commands against the shared
 * API stub process and, for null bodies, against NullJsonServer. Run appends the workspace option
 * to every call, Status adds the query verb and an actor, and RequestFile turns JSON text into a
 * temporary file for --request-file. Several tests write through one command and read the effect
 * back through status query. The theories check that bad input exits 1, and that server rejections
 * and empty payloads exit 2, with the message at the start of stderr.
 */
using System.Text.Json;

namespace WelsaTo.Cli.Tests;

public class StatusFeedbackTests
{
    /// <summary>
    /// Task ids the stub's data is expected to know; GlobexTask under this workspace produces the
    /// 404 cases below.
    /// </summary>
    private const string ReleaseTask = "9a1c4e2f-0b7d-4f3a-8e6c-5d2b1a0f9e84";
    private const string SecretsTask = "2d7e9b14-3c5a-4f61-a8d2-6e0f1b3c5a97";
    private const string GlobexTask = "c4e8a2f6-1b3d-4a5c-9e7f-0a2b4c6d8e13";

    /// <summary>
    /// The workspace option goes last, after any subcommand options.
    /// </summary>
    private static CliRun Run(params string[] args) => StubServer.Instance.Run([.. args, "--workspace-id", StubServer.AcmeWorkspace]);

    private static CliRun Status(string question, params string[] extra) => Run(["status", "query", question, "--actor-id", "dana@example.com", .. extra]);

    private static string RequestFile(string json)
    {
        // .json is appended to a unique temp path, so each call writes a new file.
        var path = CliRunner.TempPath("welsato-run-") + ".json";
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void StatusQuery_PicksTheIntentFromTheQuestionAndShowsItsSections()
    {
        // The intent comes from the question wording alone: feedback wording selects
        // agent-feedback, and heartbeat wording selects task-context.
        var feedback = Status("How helpful is the agent feedback?", "--parameter", "agent=release-notes");
        var tasks = CliRunner.Json(Status("Which tasks have heartbeats?", "--output", "json"));

        Assert.Equal(0, feedback.ExitCode);
        Assert.StartsWith("Intent: Agent feedback (agent-feedback)", feedback.Stdout);
        Assert.Contains("Parameters:\n  - agent: release-notes", feedback.Stdout);
        Assert.Contains("Only feedback on agent 'release-notes'.", feedback.Stdout);
        Assert.Contains("    - agent: release-notes\n      submissions: 1", feedback.Stdout);
        Assert.Contains("Follow-ups:", feedback.Stdout);
        Assert.Equal("task-context", tasks.GetProperty("intentId").GetString());
        // The first section's tasks scalar must be 2 for the stub's data.
        Assert.Equal(2, tasks.GetProperty("sections")[0].GetProperty("scalars").GetProperty("tasks").GetInt32());
    }

    [Fact]
    public void FeedbackSubmit_StoresFeedbackThatTheStatusAnswerCounts()
    {
        // A unique agent name keeps feedback from other runs out of the counts, so exactly one
        // submission is expected.
        var agent = $"fb-{Guid.NewGuid():N}";

        var run = Run("feedback", "submit", "--task-id", SecretsTask, "--agent", agent, "--helpful", "yes", "--comment", "Spot on");
        var status = CliRunner.Json(Status("agent feedback", "--parameter", $"agent={agent}", "--output", "json"));

        Assert.Equal(0, run.ExitCode);
        Assert.Equal("Feedback submitted successfully.", run.Stdout.Trim());
        // Items sit in the second section; the single item must reflect this one helpful
        // submission and its comment.
        var item = status.GetProperty("sections")[1].GetProperty("items")[0];
        Assert.Equal(1, item.GetProperty("submissions").GetInt32());
        Assert.Equal(1, item.GetProperty("helpful").GetInt32());
        Assert.Equal("Spot on", item.GetProperty("lastComment").GetString());
    }

    [Fact]
    public void TasksHeartbeat_ShowsPendingUpdatesOnlyUntilTheAgentsNextHeartbeat()
    {
        // A fresh agent id starts with nothing acknowledged.
        var agent = Guid.NewGuid().ToString();

        var first = Run("tasks", "heartbeat", "--task-id", ReleaseTask, "--agent-id", agent);
        // The first heartbeat acknowledges updates for this agent, so the second has a
        // LastAcknowledgedAt string and no longer lists the github update shown the first time.
        var second = CliRunner.Json(Run("tasks", "heartbeat", "--task-id", ReleaseTask, "--agent-id", agent, "--output", "json"));

        Assert.Equal(0, first.ExitCode);
        Assert.StartsWith("Context Heartbeat Snapshot", first.Stdout);
        Assert.Contains("Last Acknowledged: <none>", first.Stdout);
        Assert.Contains("[github] PR #412 merged into release/4.2 @ 2025-05-02T09:15:00.0000000+00:00", first.Stdout);
        Assert.Contains("    Link: https://git.example.com/acme/platform/pull/412", first.Stdout);
        Assert.Equal(JsonValueKind.String, second.GetProperty("LastAcknowledgedAt").ValueKind);
        Assert.DoesNotContain(second.GetProperty("Updates").EnumerateArray(), u => u.GetProperty("Source").GetString() == "github");
    }

    [Fact]
    public void EnsemblesInvoke_SendsTheRequestFileAndTheRunIsCounted()
    {
        // Reads the runs scalar for the ensemble before and after, so runs the stub counted
        // earlier don't matter; the invocation must raise it by exactly one.
        static int Runs() => CliRunner.Json(Status("ensemble runs", "--parameter", "ensemble=release-review", "--output", "json"))
            .GetProperty("sections")[0].GetProperty("scalars").GetProperty("runs").GetInt32();
        var before = Runs();
        // Supplies every input; the next test drops diff to make a stage fail.
        var file = RequestFile("""{"ensembleId":"release-review","correlationId":"rel-42","inputs":{"release":"4.2","diff":"v4.1..v4.2"}}""");

        var run = CliRunner.Json(Run("ensembles", "invoke", "--request-file", file, "--output", "json"));

        Assert.Equal("rel-42", run.GetProperty("CorrelationId").GetString());
        Assert.True(run.GetProperty("Succeeded").GetBoolean());
        // Stage results must come back in the order triage, review, notes.
        Assert.Equal(["triage", "review", "notes"], run.GetProperty("StageResults").EnumerateArray().Select(s => s.GetProperty("Stage").GetProperty("StageId").GetString()));
        Assert.Equal("00:00:02", run.GetProperty("Duration").GetString());
        Assert.Equal(before + 1, Runs());
    }

    [Fact]
    public void EnsemblesInvoke_TableShowsTheFailedStageItsErrorAndTheStageNotRun()
    {
        // Without the diff input, review fails after 3 attempts with Missing input: diff, and
        // notes is reported with 0 attempts.
        var file = RequestFile("""{"ensembleId":"release-review","inputs":{"release":"4.2"}}""");

        var run = Run("ensembles", "invoke", "--request-file", file);

        // A failed run still exits 0; the failure shows only in the table.
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Status: Failed", run.Stdout);
        Assert.Contains("- Code review (review)\n  Attempts: 3 | Result: Failed | Duration: 00:00:03", run.Stdout);
        Assert.Contains("  Last Agent: security-scanner (Success: No)\n  Error: Missing input: diff.", run.Stdout);
        // The notes block has its header, three more lines, and then a blank line.
        Assert.Matches(@"- Release notes \(notes\)\n  Attempts: 0 \| Result: Failed.*\n.*\n.*\n\n", run.Stdout);
    }

    [Theory]
    [InlineData("Status query failed with 404 NotFound.", "status", "query", "anything", "--actor-id", "dana", "--intent", "no-such-intent")]
    [InlineData("Feedback submission failed with 404 NotFound.", "feedback", "submit", "--task-id", GlobexTask, "--agent", "a")]
    [InlineData("Heartbeat trigger failed with status 404 (NotFound).", "tasks", "heartbeat", "--task-id", GlobexTask, "--agent-id", SecretsTask)]
    [InlineData("Ensemble invocation failed with 404 NotFound.", "ensembles", "invoke", "--request-file", """{"ensembleId":"nope"}""")]
    public void ServerRejection_ExitsTwoWithTheMessageAndTheServersReason(string message, params string[] args)
    {
        // Arguments starting with { are first written to a temp request file, since invoke takes a
        // path.
        var run = Run(args.Select(a => a.StartsWith('{') ? RequestFile(a) : a).ToArray());

        Assert.Equal(2, run.ExitCode);
        // Line endings are normalized so the check holds on any OS; the message line is followed
        // by the server's reason, which starts with a quote.
        Assert.StartsWith(message + "\n\"", run.Stderr.ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData("--helpful must be true or false.", "feedback", "submit", "--task-id", SecretsTask, "--agent", "a", "--helpful", "maybe")]
    [InlineData("Agent name is required. Supply --agent or WELSATO__FEEDBACK__AGENT__NAME.", "feedback", "submit", "--task-id", SecretsTask)]
    [InlineData("--api-base-url must be an absolute URI.", "feedback", "submit", "--task-id", SecretsTask, "--agent", "a", "--api-base-url", "api.example.test")]
    [InlineData("Missing required option '--agent-id'.", "tasks", "heartbeat", "--task-id", ReleaseTask)]
    [InlineData("Missing required option '--request-file'.", "ensembles", "invoke")]
    [InlineData("ActorId is required. Supply --actor-id or WELSATO__ACTOR__ID.", "status", "query", "What blocks 4.2?")]
    [InlineData("Unsupported output format. Use 'table' or 'json'.", "status", "query", "tasks", "--actor-id", "dana", "--output", "yaml")]
    public void InvalidInput_ExitsOneBeforeAnyRequest(string message, params string[] args)
    {
        // Missing required options, bad values and an absent actor or agent all end with exit 1
        // and the message first on stderr.
        var run = Run(args);

        Assert.Equal(1, run.ExitCode);
        Assert.StartsWith(message, run.Stderr);
    }

    [Fact]
    public void EnsemblesInvoke_MissingOrInvalidRequestFile_ExitsOne()
    {
        // One path is never created, and the other file's content isn't JSON.
        var missing = Run("ensembles", "invoke", "--request-file", Path.Combine(Path.GetTempPath(), "no-such-run.json"));
        var invalid = Run("ensembles", "invoke", "--request-file", RequestFile("{not json"));

        Assert.Equal(1, missing.ExitCode);
        Assert.EndsWith("no-such-run.json' was not found.", missing.Stderr.Trim());
        Assert.Equal(1, invalid.ExitCode);
        Assert.Contains("is not a valid ensemble invocation request", invalid.Stderr);
    }

    [Theory]
    [InlineData("Status query returned an empty payload.", "status", "query", "tasks", "--actor-id", "dana")]
    [InlineData("Heartbeat trigger returned an empty response.", "tasks", "heartbeat", "--task-id", ReleaseTask, "--agent-id", ReleaseTask)]
    [InlineData("Ensemble invocation returned an empty payload.", "ensembles", "invoke", "--request-file", "{}")]
    [InlineData("Conversations API returned an empty payload when creating a thread.", "conversations", "start", "--subject", "s", "--initiator-id", ReleaseTask)]
    [InlineData("Conversations API returned an empty payload when listing threads.", "conversations", "list")]
    public void NullResponseBody_ExitsTwoAsAnEmptyPayload_AndTheBasePathIsKept(string message, params string[] args)
    {
        // This server replaces the stub for the call and answers every path, so each command's
        // request gets null back.
        using var server = new NullJsonServer();
        args = args.Select(a => a == "{}" ? RequestFile("{}") : a).ToArray();

        // The caller's entry overrides the stub's default base URL; the gw/ segment checks that
        // the CLI appends its route to the configured path rather than to the host root.
        var run = StubServer.Instance.Run(new Dictionary<string, string?> { ["WELSATO__API__BASE_URL"] = server.BaseUrl + "gw/" },
            [.. args, "--workspace-id", StubServer.AcmeWorkspace]);

        Assert.Equal(2, run.ExitCode);
        Assert.StartsWith(message, run.Stderr);
        // Exactly one request is expected, and its path must keep the /gw/ prefix.
        Assert.StartsWith("/gw/", Assert.Single(server.Paths));
    }
}
