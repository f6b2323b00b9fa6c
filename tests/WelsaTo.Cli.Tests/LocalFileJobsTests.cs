/*
 * Runs the commands that touch only local files, each in a new empty folder under the temp path so
 * relative options resolve inside it. Results are checked by reading back what was written: JSON
 * is parsed with System.Text.Json.Nodes, YAML with YamlDotNet, schemas are rebuilt with
 * NJsonSchema, and hashes and RSA signatures are recomputed with a key the test generates. The
 * theory at the end seeds a fixed set of files and then requires the folder listing to be
 * unchanged after a failing command, so a rejected command must leave no partial output behind.
 * Exit code 1 marks invalid input and 2 a missing file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using NJsonSchema;
using YamlDotNet.Serialization;

namespace WelsaTo.Cli.Tests;

/// <summary>
/// Jobs that call no server: streaming asyncapi export, deploy validate-profile, package manifest,
/// agents init and agents harness run. Each runs in a fresh working directory outside the
/// repository, so the deployment schema is found from the program's folder.
/// </summary>
public class LocalFileJobsTests
{
    /// <summary>
    /// Creates a unique folder; CliRunner.TempPath only names it.
    /// </summary>
    private static string NewDirectory()
    {
        var directory = CliRunner.TempPath("welsato-local-");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Uses the folder as working directory, so relative paths in args resolve inside it.
    /// </summary>
    private static CliRun Run(string work, params string[] args) => CliRunner.Run(null, work, args);

    [Fact]
    public async Task StreamingExport_WritesAsyncApiDocumentWhoseSamplesMatchTheirSchemas()
    {
        var work = NewDirectory();

        // The relative output path points into an "out" folder that does not exist yet, so the
        // command must create it.
        var run = Run(work, "streaming", "asyncapi", "export", "--output", "out/events.json", "--license-name", "MIT");

        var path = Path.Combine(work, "out", "events.json");
        Assert.Equal(0, run.ExitCode);
        Assert.Equal($"AsyncAPI document written to {path}", run.Stdout.Trim());
        var document = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal("2.6.0", (string?)document["asyncapi"]);
        Assert.Equal("MIT", (string?)document["info"]!["license"]!["name"]);
        Assert.NotNull(document["servers"]!["production"]!["variables"]!["workspaceNamespace"]);
        var messages = document["components"]!["messages"]!.AsObject();
        var channels = document["channels"]!.AsObject();
        // Three channels, each needing its own component message, so the two counts must match.
        Assert.Equal(3, channels.Count);
        Assert.Equal(channels.Count, messages.Count);
        foreach (var (_, channel) in channels)
        {
            // The message is found from the last segment of the channel's "$ref", e.g.
            // "#/components/messages/X" gives "X".
            var name = ((string)channel!["subscribe"]!["message"]!["$ref"]!).Split('/')[^1];
            var message = messages[name]!;
            // The payload schema is rebuilt from its JSON text and the first example's payload is
            // validated against it; Validate returns the errors, so an empty result means the
            // sample fits.
            var schema = await JsonSchema.FromJsonAsync(message["payload"]!.ToJsonString());
            Assert.Empty(schema.Validate(message["examples"]![0]!["payload"]!.ToJsonString()));
        }
    }

    [Fact]
    public void StreamingExport_YamlQuotesStringsThatLookLikeNumbersAndDropsSamplesWhenAsked()
    {
        // No working directory or output file is given, so the YAML is read from stdout.
        var run = CliRunner.Run("streaming", "asyncapi", "export", "--format", "yaml", "--info-version", "1.0", "--include-samples", "false");

        Assert.Equal(0, run.ExitCode);
        // "1.0" must stay quoted so a YAML reader keeps it as a string rather than the number 1.0.
        Assert.Contains("version: \"1.0\"", run.Stdout);
        Assert.Contains("ConversationMessagePosted:", run.Stdout);
        Assert.DoesNotContain("examples:", run.Stdout);
    }

    [Fact]
    public void DeployValidateProfile_AcceptsAnObjectAndListsErrorsOtherwise()
    {
        var work = NewDirectory();
        File.WriteAllText(Path.Combine(work, "staging.json"), """{"name":"staging"}""");
        // A JSON array is well formed but not an object, so it fails the schema rather than
        // parsing.
        File.WriteAllText(Path.Combine(work, "list.json"), "[1]");

        var valid = Run(work, "deploy", "validate-profile", "--profile", "staging.json");
        var invalid = Run(work, "deploy", "validate-profile", "--profile", "list.json");

        Assert.Equal(0, valid.ExitCode);
        Assert.Equal("Deployment profile is valid.", valid.Stdout.Trim());
        // A schema failure exits 1 and names the error kind on stderr.
        Assert.Equal(1, invalid.ExitCode);
        Assert.StartsWith("Deployment profile failed schema validation.", invalid.Stderr);
        Assert.Contains("ObjectExpected", invalid.Stderr);
    }

    [Fact]
    public void PackageManifest_WritesHashesChecksumsLatestAndSignaturesThatVerify()
    {
        var work = NewDirectory();
        var artifact = Path.Combine(work, "app.tar.gz");
        File.WriteAllText(artifact, "runtime bytes");
        // A fresh 2048-bit key is written as a PKCS#8 PEM so the test can verify signatures with
        // the same key in memory.
        using var rsa = RSA.Create(2048);
        File.WriteAllText(Path.Combine(work, "key.pem"), rsa.ExportPkcs8PrivateKeyPem());

        var run = Run(work, "package", "manifest", "--version", "1.4.0", "--channel", "stable",
            "--output-file", "dist/manifest.json", "--checksums-file", "dist/SHA256SUMS", "--latest-file", "dist/latest.json",
            "--artifact", "runtime=linux-x64;file=app.tar.gz;kind=archive", "--signing-key", "key.pem");

        var dist = Path.Combine(work, "dist");
        Assert.Equal(0, run.ExitCode);
        Assert.Equal($"Manifest written to {Path.Combine(dist, "manifest.json")}", run.Stdout.Trim());
        // The expected digest is recomputed from the artifact bytes as lowercase hex.
        var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(artifact)));
        var entry = JsonNode.Parse(File.ReadAllText(Path.Combine(dist, "manifest.json")))!["artifacts"]![0]!;
        Assert.Equal(sha, (string?)entry["sha256"]);
        // "runtime bytes" is 13 ASCII characters, so 13 bytes.
        Assert.Equal(13, (long)entry["sizeBytes"]!);
        Assert.Equal("RSA-SHA256", (string?)entry["signature"]!["algorithm"]);
        // The checksum line has the digest, two spaces and the bare file name, not the path given
        // in --artifact.
        Assert.Equal($"{sha}  app.tar.gz", File.ReadAllText(Path.Combine(dist, "SHA256SUMS")).Trim());
        Assert.Equal("1.4.0", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(dist, "latest.json")))!["version"]);
        // All three signatures are written as base64 files in the dist folder, next to the
        // manifest rather than next to the artifact, and each must verify with RSA, SHA-256 and
        // PKCS#1 v1.5 padding.
        foreach (var (signed, signature) in new[] { (artifact, "app.tar.gz.sig"), (Path.Combine(dist, "manifest.json"), "manifest.json.sig"), (Path.Combine(dist, "SHA256SUMS"), "SHA256SUMS.sig") })
        {
            var bytes = Convert.FromBase64String(File.ReadAllText(Path.Combine(dist, signature)));
            Assert.True(rsa.VerifyData(File.ReadAllBytes(signed), bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), signature);
        }
    }

    /// <summary>
    /// Both artifacts share the file name "welsato" in different folders, so signature file names
    /// must not collide.
    /// </summary>
    [Fact]
    public void PackageManifest_ArtifactsWithTheSameFileNameKeepASignatureEach()
    {
        var work = NewDirectory();
        using var rsa = RSA.Create(2048);
        File.WriteAllText(Path.Combine(work, "key.pem"), rsa.ExportPkcs8PrivateKeyPem());
        foreach (var runtime in new[] { "linux-x64", "osx-x64" })
        {
            Directory.CreateDirectory(Path.Combine(work, runtime));
            // Each file's content is its runtime name, which lets the check below tie each
            // signature to one artifact.
            File.WriteAllText(Path.Combine(work, runtime, "welsato"), runtime);
        }

        var run = Run(work, "package", "manifest", "--version", "1.0.0", "--channel", "stable", "--output-file", "manifest.json", "--signing-key", "key.pem",
            "--artifact", "runtime=linux-x64;file=linux-x64/welsato;kind=binary", "--artifact", "runtime=osx-x64;file=osx-x64/welsato;kind=binary");

        Assert.Equal(0, run.ExitCode);
        foreach (var entry in JsonNode.Parse(File.ReadAllText(Path.Combine(work, "manifest.json")))!["artifacts"]!.AsArray())
        {
            // The signature file is located through the name the manifest records for that entry.
            var signature = Convert.FromBase64String(File.ReadAllText(Path.Combine(work, (string)entry!["signature"]!["fileName"]!)));
            // Verifying against the runtime name's UTF-8 bytes equals verifying against that
            // artifact's content, so a signature overwritten by the other artifact's would fail
            // here.
            Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes((string)entry["runtime"]!), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }

    [Fact]
    public void PackageManifest_OutputYaml_WritesTheManifestAsYaml()
    {
        var work = NewDirectory();
        File.WriteAllText(Path.Combine(work, "a.bin"), "runtime bytes");

        var run = Run(work, "package", "manifest", "--version", "1.2.3", "--channel", "beta", "--output", "yaml",
            "--output-file", "out/manifest.yaml", "--artifact", "runtime=linux-x64;file=a.bin;kind=archive");

        var yaml = File.ReadAllText(Path.Combine(work, "out", "manifest.yaml"));
        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith("schemaVersion: ", yaml);
        // YamlDotNet gives nested mappings as Dictionary<object, object> and sequences as
        // List<object>, hence the casts below.
        var manifest = new DeserializerBuilder().Build().Deserialize<Dictionary<string, object>>(yaml);
        Assert.Equal("1.2.3", manifest["version"]);
        Assert.Equal("beta", manifest["channel"]);
        var artifact = (Dictionary<object, object>)((List<object>)manifest["artifacts"])[0];
        // The digest is taken from the same 13 bytes written to a.bin.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("runtime bytes"u8)), artifact["sha256"]);
    }

    [Fact]
    public void AgentsInit_WritesTheProjectIntoTheKebabNamedDirectory()
    {
        var work = NewDirectory();

        // No --directory is given, so the project folder name comes from the kebab-cased --name,
        // "Invoice Triage" giving "invoice-triage".
        var run = Run(work, "agents", "init", "--name", "Invoice Triage", "--author", "A. Dev");

        var project = Path.Combine(work, "invoice-triage");
        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith($"Created WelsaTo agent project at '{project}'.", run.Stdout);
        // Paths with folders such as "src/index.ts" require the command to create those
        // subfolders.
        string[] files = ["README.md", "welsato-agent.json", "package.json", "tsconfig.json", "src/index.ts", ".gitignore", "Dockerfile", ".github/workflows/agent-ci.yml"];
        Assert.All(files, file => Assert.True(File.Exists(Path.Combine(project, file)), file));
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(project, "welsato-agent.json")))!;
        Assert.Equal("Invoice Triage", (string?)manifest["name"]);
        Assert.Equal("A. Dev", (string?)manifest["metadata"]!["author"]);
    }

    [Fact]
    public void AgentsHarnessRun_FindsTheScenarioIgnoringCaseAndCopiesTheManifest()
    {
        var work = NewDirectory();
        File.WriteAllText(Path.Combine(work, "agent.json"), """{"name":"Mine"}""");

        // The scenario is passed in different case from the "quickstart" name printed below.
        var run = Run(work, "agents", "harness", "run", "--scenario", "Quickstart", "--directory", "h1", "--manifest", "agent.json");

        var output = Path.Combine(work, "h1");
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("Scenario: quickstart", run.Stdout);
        Assert.Contains($"Output: {output}", run.Stdout);
        string[] files = ["task-payload.json", "shared-context.json", "scoring-metadata.json", "response-template.json", "manifest.sample.json", "README.md", "telemetry-client.ts"];
        Assert.All(files, file => Assert.True(File.Exists(Path.Combine(output, file)), file));
        // The given manifest must be copied unchanged, compared as raw text rather than reparsed.
        Assert.Equal("""{"name":"Mine"}""", File.ReadAllText(Path.Combine(output, "welsato-agent.json")));
    }

    [Theory]
    [InlineData(1, "Unsupported format. Valid values: json, yaml.", "streaming", "asyncapi", "export", "--format", "xml")]
    [InlineData(1, "--profile is required.", "deploy", "validate-profile")]
    [InlineData(1, "Deployment profile is not valid JSON", "deploy", "validate-profile", "--profile", "broken.json")]
    [InlineData(2, "Profile file not found at", "deploy", "validate-profile", "--profile", "missing.json")]
    [InlineData(1, "At least one --artifact is required.", "package", "manifest", "--version", "1.0.0", "--channel", "stable", "--output-file", "m.json")]
    [InlineData(1, "Signing configuration requires a private key path", "package", "manifest", "--version", "1.0.0", "--channel", "stable", "--output-file", "m.json", "--artifact", "runtime=linux-x64;file=app.bin;kind=binary", "--signing-certificate", "cert.pem")]
    [InlineData(2, "does not exist.", "package", "manifest", "--version", "1.0.0", "--channel", "stable", "--output-file", "m.json", "--artifact", "runtime=linux-x64;file=gone.bin;kind=binary")]
    [InlineData(1, "Unsupported language. Currently only 'typescript' is available.", "agents", "init", "--name", "x", "--language", "python")]
    [InlineData(1, "already exists. Use --force to overwrite.", "agents", "init", "--name", "x", "--directory", "full")]
    [InlineData(1, "Unknown scenario 'nope'. Available scenarios: quickstart.", "agents", "harness", "run", "--scenario", "nope")]
    [InlineData(1, "already contains files. Use --force to overwrite.", "agents", "harness", "run", "--directory", "full")]
    public void Mistakes_ExitWithTheirCodeAndMessageAndWriteNothing(int exitCode, string message, params string[] args)
    {
        // Every case starts from the same seed: a real artifact, a JSON file with a trailing comma
        // and a nonempty "full" folder.
        var work = NewDirectory();
        File.WriteAllText(Path.Combine(work, "app.bin"), "bin");
        File.WriteAllText(Path.Combine(work, "broken.json"), """{"name":"x",}""");
        Directory.CreateDirectory(Path.Combine(work, "full"));
        File.WriteAllText(Path.Combine(work, "full", "keep.txt"), "keep");

        // Cases with a missing file exit 2 while the other input errors exit 1; the message is
        // matched anywhere in stderr.
        var run = Run(work, args);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains(message, run.Stderr);
        // The sorted relative paths must equal the seed exactly, so no case may create, change the
        // layout of or remove any entry, including the "out", "dist" or project folders a
        // successful run would make.
        Assert.Equal("app.bin broken.json full full/keep.txt", string.Join(' ', Directory
            .GetFileSystemEntries(work, "*", SearchOption.AllDirectories).Select(entry => Path.GetRelativePath(work, entry)).Order(StringComparer.Ordinal)));
    }
}
