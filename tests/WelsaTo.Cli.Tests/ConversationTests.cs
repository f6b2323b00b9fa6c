/*
 * Runs the conversations command group end to end through StubServer.Instance.Run, reached here
 * only via the private Run helper. Each test either reads the fixed incident-retro thread or
 * creates its own thread with Start under a subject carrying a GUID fragment, so that search and
 * list filters see only that test's threads. Text output is checked by substring, and slugs and
 * message ids are scraped from it with regexes. Output requested with --output json is parsed by
 * CliRunner.Json, which first asserts exit code 0. Usage mistakes are expected to exit 1 and
 * server rejections to exit 2.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelsaTo.Cli.Tests;

public class ConversationTests
{
    /// <summary>
    /// Identity used as initiator, participant and redaction actor; the participant line in output
    /// echoes it verbatim.
    /// </summary>
    private const string Ann = "9b1deb4d-3b7d-4bad-9bdd-2b0d7b3dcb6d";

    /// <summary>
    /// Callers pass only the subcommand and its options: "conversations" is put in front and the
    /// workspace option is appended last.
    /// </summary>
    private static CliRun Run(params string[] args) =>
        StubServer.Instance.Run(["conversations", .. args, "--workspace-id", StubServer.AcmeWorkspace]);

    /// <summary>
    /// Keeps the prefix, the space and the first 8 hex digits of a new GUID, e.g. "Release plan"
    /// (12 chars) is cut to 21 chars, "Release plan " plus 8 hex digits.
    /// </summary>
    private static string Unique(string prefix) => $"{prefix} {Guid.NewGuid():N}"[..(prefix.Length + 9)];

    /// <summary>
    /// Reads the slug from the "Slug: " line of text output; with no such line the group value is
    /// an empty string.
    /// </summary>
    private static string Slug(CliRun run) => Regex.Match(run.Stdout, @"Slug: (\S+)").Groups[1].Value;

    /// <summary>
    /// Creates a thread and returns its slug, failing the test at once if the start command did not
    /// exit 0, so later steps never run against a missing thread.
    /// </summary>
    private static string Start(string subject, params string[] extra)
    {
        var run = Run(["start", "--subject", subject, "--initiator-id", Ann, .. extra]);
        Assert.Equal(0, run.ExitCode);
        return Slug(run);
    }

    [Fact]
    public void Start_CreatesThreadWithParticipantsMetadataAndFirstMessage()
    {
        var subject = Unique("Release plan");

        var run = Run("start", "--subject", subject, "--initiator-id", Ann, "--topic", "Operations",
            "--participant", $"{Ann}:Human:Ann", "--metadata", "team=ops", "--initial-message", "Kick-off");

        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith("Conversation Thread", run.Stdout);
        Assert.Contains($"Subject: {subject}", run.Stdout);
        Assert.Contains("Topic: Operations", run.Stdout);
        Assert.Contains($"  - {Ann} [Human] (Ann)", run.Stdout);
        Assert.Contains("  - team: ops", run.Stdout);
        // The initial message is not echoed in the start output checks, so it is looked up in the
        // transcript of the new thread.
        var transcript = Run("transcript", "--conversation", Slug(run));
        Assert.Contains("Kick-off", transcript.Stdout);
    }

    [Fact]
    public void List_AppliesSearchTopicUpdatedAfterAndTake()
    {
        // Both subjects share this 8-character tag, so searching for it isolates the two threads
        // made here.
        var tag = Guid.NewGuid().ToString("N")[..8];
        Start($"Alpha {tag}", "--topic", "Prototype");
        Start($"Beta {tag}");

        var all = Run("list", "--search", tag);
        Assert.Equal(0, all.ExitCode);
        Assert.StartsWith("Conversation Threads", all.Stdout);
        Assert.Contains($"Subject: Alpha {tag}", all.Stdout);
        Assert.Contains($"Subject: Beta {tag}", all.Stdout);

        // The topic is sent in lower case while Alpha was started with "Prototype", so this shows
        // the topic filter ignores case.
        var prototypes = CliRunner.Json(Run("list", "--search", tag, "--topic", "prototype", "--output", "json"));
        Assert.Equal([$"Alpha {tag}"], prototypes.EnumerateArray().Select(t => t.GetProperty("Subject").GetString()));

        // Beta was started after Alpha, so getting Beta with take 1 shows the list is newest
        // first.
        var newest = CliRunner.Json(Run("list", "--search", tag, "--take", "1", "--output", "json"));
        Assert.Equal([$"Beta {tag}"], newest.EnumerateArray().Select(t => t.GetProperty("Subject").GetString()));

        // A time five minutes in the future excludes every thread, which the text output shows as
        // a placeholder line.
        var none = Run("list", "--search", tag, "--updated-after", DateTimeOffset.UtcNow.AddMinutes(5).ToString("O"));
        Assert.Contains("<no conversations>", none.Stdout);
    }

    [Fact]
    public void List_NormalizeTrimsSearchAndCapsTakeAtFifty()
    {
        // The stand-in rejects take above 50 and matches the search as sent.
        var run = CliRunner.Json(Run("list", "--search", "  INCIDENT retro  ", "--take", "500", "--output", "json"));

        // A single slug passing proves both the trimmed, differently cased search and a take value
        // far above 50 were accepted.
        Assert.Equal(["incident-retro"], run.EnumerateArray().Select(t => t.GetProperty("Slug").GetString()));
    }

    [Fact]
    public void Show_PrintsTheThread()
    {
        var run = Run("show", "--conversation", "incident-retro");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Id: 6f1c2d3e-4a5b-4c6d-8e7f-901234567801", run.Stdout);
        Assert.Contains("Subject: Incident retro: queue backlog", run.Stdout);
        Assert.Contains("Updated: 2024-05-01T08:31:00.0000000+00:00", run.Stdout);
    }

    [Fact]
    public void Transcript_ListsMessagesInOrderWithIntegerRolesInJson()
    {
        var messages = CliRunner.Json(Run("transcript", "--conversation", "incident-retro", "--output", "json"));

        // Bodies must come back in posting order, not only as a set.
        Assert.Equal(["The queue backed up at 08:10.", "Root cause: a stuck consumer; restarted at 08:30."],
            messages.EnumerateArray().Select(m => m.GetProperty("Body").GetString()));
        // Roles are serialized as enum numbers in JSON, here 0 then 1, while text output shows
        // role names.
        Assert.Equal([0, 1], messages.EnumerateArray().Select(m => m.GetProperty("Role").GetInt32()));
    }

    [Fact]
    public void Send_AppendsMessageAndMovesUpdatedTime()
    {
        var slug = Start(Unique("Send check"));
        // The UpdatedAt before sending is captured so the strict greater-than check below proves
        // the send moved it.
        var before = CliRunner.Json(Run("show", "--conversation", slug, "--output", "json")).GetProperty("UpdatedAt").GetDateTimeOffset();

        var sent = Run("send", "--conversation", slug, "--message", "Done", "--message-role", "Agent");

        Assert.Equal(0, sent.ExitCode);
        Assert.Contains("[Agent] ", sent.Stdout);
        Assert.Contains("Done", sent.Stdout);
        Assert.Contains("Done", Run("transcript", "--conversation", slug).Stdout);
        var after = CliRunner.Json(Run("show", "--conversation", slug, "--output", "json")).GetProperty("UpdatedAt").GetDateTimeOffset();
        Assert.True(after > before);
    }

    [Fact]
    public void Redact_ReplacesBodyMarksMessageAndRefusesASecondTime()
    {
        var slug = Start(Unique("Redact check"));
        var sent = Run("send", "--conversation", slug, "--message", "card 4111 1111");
        var messageId = Regex.Match(sent.Stdout, @"MessageId: (\S+)").Groups[1].Value;
        // The same argument list is reused for the second attempt, which leaves out the
        // replacement body.
        string[] redact = ["redact", "--conversation", slug, "--message-id", messageId, "--actor-id", Ann, "--reason", "PII"];

        var run = Run([.. redact, "--replacement-body", "[card removed]"]);

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("[card removed]", run.Stdout);
        var transcript = Run("transcript", "--conversation", slug).Stdout;
        // The original digits must be gone from the transcript and the reason must appear as
        // message metadata.
        Assert.DoesNotContain("4111", transcript);
        Assert.Contains("  - redactionReason: PII", transcript);
        var again = Run(redact);
        // Redacting an already redacted message is refused by the server, which maps to exit 2 and
        // a 409 line first on stderr.
        Assert.Equal(2, again.ExitCode);
        Assert.StartsWith("Conversations API request failed with 409 Conflict.", again.Stderr);
    }

    [Fact]
    public void Export_WritesJsonAndZipAndReplacesAnEarlierZip()
    {
        // The directory is not created beforehand, so the export itself must create it.
        var directory = CliRunner.TempPath("welsato-export-");
        // The file name is the slug plus "-transcript-" plus the compact form of the Updated time
        // that Show_PrintsTheThread asserts.
        const string name = "incident-retro-transcript-20240501T083100Z";

        // A trailing separator makes the path read as a directory; the zip runs pass the bare
        // directory path instead.
        var json = Run("export", "--conversation", "incident-retro", "--file", directory + "/");
        var zip = Run("export", "--conversation", "incident-retro", "--file", directory, "--zip");
        // A second zip export into the same directory must also exit 0, replacing the earlier
        // archive rather than failing.
        var zipAgain = Run("export", "--conversation", "incident-retro", "--file", directory, "--zip");

        Assert.Equal(0, json.ExitCode);
        Assert.Contains($"Path: {Path.Combine(directory, name + ".json")}", json.Stdout);
        Assert.Contains("Export Summary", json.Stdout);
        var written = File.ReadAllText(Path.Combine(directory, name + ".json"));
        Assert.Equal("incident-retro", JsonDocument.Parse(written).RootElement.GetProperty("Thread").GetProperty("Slug").GetString());
        Assert.Equal((0, 0), (zip.ExitCode, zipAgain.ExitCode));
        using var archive = ZipFile.OpenRead(Path.Combine(directory, name + ".zip"));
        // The archive must hold exactly one entry whose text equals the plain JSON export byte for
        // byte after decoding.
        var entry = Assert.Single(archive.Entries);
        Assert.Equal(name + ".json", entry.Name);
        using var reader = new StreamReader(entry.Open());
        Assert.Equal(written, reader.ReadToEnd());
    }

    [Fact]
    public void UnknownConversation_ExitsTwoWithTheNotFoundStatus()
    {
        // The "chat/" prefix is stripped before lookup, as the not-found message names only
        // "no-such-thread".
        var run = Run("show", "--conversation", "chat/no-such-thread");

        Assert.Equal(2, run.ExitCode);
        Assert.StartsWith("Conversations API request failed with 404 NotFound.", run.Stderr);
        Assert.Contains("Conversation 'no-such-thread' was not found.", run.Stderr);
    }

    [Theory]
    [InlineData("--take must be greater than zero.", "list", "--take", "0")]
    [InlineData("Missing required option '--message' when using the send command.", "send", "--conversation", "incident-retro")]
    [InlineData("--message-id requires a valid GUID value.", "redact", "--conversation", "incident-retro", "--message-id", "abc", "--actor-id", Ann, "--reason", "PII")]
    [InlineData("Missing required option '--initiator-id'.", "start", "--subject", "No initiator")]
    public void Mistakes_ExitOneWithMessageAndUsage(string message, params string[] args)
    {
        // Exit 1 marks an argument mistake caught before any request, and stderr must start with
        // the message and also show usage.
        var run = Run(args);

        Assert.Equal(1, run.ExitCode);
        Assert.StartsWith(message, run.Stderr);
        Assert.Contains("Usage:", run.Stderr);
    }
}
