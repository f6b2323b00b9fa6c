/*
 * Starts the CLI process through CliRunner and checks top-level behavior: help and usage text with
 * their streams and exit codes, rejection of missing or unknown commands, the argument normalizer
 * that moves leading options behind the command, and the mapping of WELSATO__ environment
 * variables onto configuration that reaches the saved profile.
 */
namespace WelsaTo.Cli.Tests;

public class ProgramStartTests
{
    [Fact]
    public void Help_PrintsUsageToStdoutAndExitsZero()
    {
        var run = CliRunner.Run("--help");

        Assert.Equal(0, run.ExitCode);
        Assert.StartsWith("Usage:", run.Stdout);
        Assert.Contains("welsato doctor run [options]", run.Stdout);
        Assert.Contains("Run 'welsato <command> --help' for more information.", run.Stdout);
    }

    [Fact]
    public void NoArguments_And_UnknownCommand_ExitOneWithUsageOnStderr()
    {
        var none = CliRunner.Run();
        Assert.Equal(1, none.ExitCode);
        Assert.StartsWith("No command provided.", none.Stderr);
        Assert.Contains("Usage:", none.Stderr);

        var unknown = CliRunner.Run("Frobnicate", "now");
        Assert.Equal(1, unknown.ExitCode);
        Assert.StartsWith("Unsupported command 'Frobnicate'.", unknown.Stderr);
        Assert.Contains("Usage:", unknown.Stderr);
    }

    /// <summary>
    /// Per-command help always goes to stderr, but the exit code differs by command: 0 for status
    /// and agents init, 1 for doctor and conversations.
    /// </summary>
    [Theory]
    [InlineData(0, "status", "--help")]
    [InlineData(1, "doctor", "--help")]
    [InlineData(1, "conversations", "--help")]
    [InlineData(0, "agents", "init", "--help")]
    public void CommandHelp_PrintsItsUsageWithTheBranchExitCode(int exitCode, params string[] args)
    {
        var run = CliRunner.Run(args);

        Assert.Equal(exitCode, run.ExitCode);
        Assert.Contains("Usage:", run.Stderr);
        Assert.Contains($"welsato {args[0]}", run.Stderr);
    }

    [Fact]
    public void Normalizer_MovesLeadingOptionsAfterTheCommand()
    {
        // Without the move, "--workspace-id" would be taken as the command.
        var run = CliRunner.Run("--workspace-id", "not-a-guid", "doctor", "run");

        // Exit 1 with doctor run's GUID message shows that the option was parsed after the
        // command, not taken as the command itself.
        Assert.Equal(1, run.ExitCode);
        Assert.StartsWith("--workspace-id requires a valid GUID value.", run.Stderr);
    }

    [Fact]
    public void Normalizer_ExpandsShortNameBeforeMovingIt()
    {
        // A fresh directory, so package.json can only come from this run.
        var directory = CliRunner.TempPath("welsato-n-");

        // -n must be expanded to its long form before it is moved; agents init then writes that
        // name into package.json.
        var run = CliRunner.Run("-n", "short-name-agent", "agents", "init", "--directory", directory);

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("short-name-agent", File.ReadAllText(Path.Combine(directory, "package.json")));
    }

    [Fact]
    public void WelsatoEnvironmentVariable_ReachesTheLiteralKey()
    {
        var profileFile = Path.Combine(CliRunner.TempPath("welsato-env-"), "config.json");
        // Both the upper-case and the mixed-case spelling of the base URL key are set, and the
        // profile file named by the environment must then hold that URL as apiBaseUrl.
        var environment = new Dictionary<string, string?>
        {
            ["WELSATO__PROFILE__FILE"] = profileFile,
            ["WELSATO__API__BASE_URL"] = "http://api.example.test/",
            ["WelsaTo__Api__Base_Url"] = "http://api.example.test/"
        };

        var run = CliRunner.Run(environment, null, "auth", "login", "--profile", "env", "--workspace-id", Guid.NewGuid().ToString(), "--access-token", "tok");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("\"apiBaseUrl\": \"http://api.example.test/\"", File.ReadAllText(profileFile));
    }
}
