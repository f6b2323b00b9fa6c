/*
 * Turns the raw argument array into AgentHarnessCliOptions, or into a failure that carries an
 * optional message and asks for usage to be shown. It checks for help anywhere first. It then
 * requires the first three tokens to be "agents harness run", case-insensitively, and walks the
 * remaining tokens as options. Values are accepted as "--name=value" or "--name value", while
 * --force and --help take none. A scenario that is still unset at the end is filled with
 * "quickstart".
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses CLI arguments for the <c>welsato agents harness run</c> command.
/// </summary>
public sealed class AgentHarnessCommandParser
{
    private const string UsageText = "Usage:\n" +
        "  welsato agents harness run [options]\n\n" +
        "Options:\n" +
        "  --scenario <value>       Harness scenario to generate (default: quickstart).\n" +
        "  --directory <path>      Output directory for generated files (default: ./agent-harness).\n" +
        "  --manifest <path>       Optional agent manifest to copy into the output directory.\n" +
        "  --force                 Overwrite files in the output directory if they already exist.\n" +
        "  --help                  Display this message.";

    public static AgentHarnessCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return AgentHarnessCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // "--help" or "-h" in any position and any case wins, even before the command words are
        // checked. The null message means only usage is printed.
        if (ContainsHelpFlag(args))
        {
            return AgentHarnessCommandParseResult.Failure(null, showUsage: true);
        }

        if (!IsAgentsHarnessCommand(args))
        {
            return AgentHarnessCommandParseResult.Failure(
                "Unsupported command. Use 'welsato agents harness run'.",
                showUsage: true);
        }

        var options = new AgentHarnessCliOptions();

        // Starts after the three command words that IsAgentsHarnessCommand has already matched.
        for (var index = 3; index < args.Length; index++)
        {
            var raw = args[index];

            // Positional arguments are not accepted, so any token not starting with "--" is an
            // error.
            if (!raw.StartsWith("--", StringComparison.Ordinal))
            {
                return AgentHarnessCommandParseResult.Failure(
                    $"Unexpected argument '{raw}'.",
                    showUsage: true);
            }

            var optionName = raw;
            string? value = null;

            var equalsIndex = raw.IndexOf('=');
            // "--scenario=demo" has '=' at index 10, giving the name "--scenario" and the value
            // "demo". "--force=x" is split the same way, but its value is ignored.
            if (equalsIndex is > 1)
            {
                optionName = raw[..equalsIndex];
                value = raw[(equalsIndex + 1)..];
            }
            else if (RequiresValue(optionName))
            {
                // A following token starting with "--" counts as a missing value, so "--directory
                // --force" fails. A value that begins with "--" must use the "=" form.
                if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    return AgentHarnessCommandParseResult.Failure(
                        $"{optionName} requires a value.",
                        showUsage: true);
                }

                // The pre-increment consumes the value token so the loop skips it.
                value = args[++index];
            }

            // Option names are matched case-sensitively, so "--Scenario" falls to the default
            // branch.
            switch (optionName)
            {
                case "--scenario":
                    // Catches "--scenario=" and whitespace-only values, which the generic
                    // missing-value check does not see.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentHarnessCommandParseResult.Failure(
                            "--scenario requires a value.",
                            showUsage: true);
                    }

                    options.Scenario = value.Trim();
                    break;

                case "--directory":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentHarnessCommandParseResult.Failure(
                            "--directory requires a value.",
                            showUsage: true);
                    }

                    options.OutputDirectory = value.Trim();
                    break;

                case "--manifest":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentHarnessCommandParseResult.Failure(
                            "--manifest requires a value.",
                            showUsage: true);
                    }

                    options.ManifestPath = value.Trim();
                    break;

                case "--force":
                    options.Force = true;
                    break;

                case "--help":
                    return AgentHarnessCommandParseResult.Failure(null, showUsage: true);

                default:
                    return AgentHarnessCommandParseResult.Failure(
                        $"Unrecognized option '{optionName}'.",
                        showUsage: true);
            }
        }

        if (string.IsNullOrWhiteSpace(options.Scenario))
        {
            options.Scenario = "quickstart";
        }

        return AgentHarnessCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args) =>
        args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));

    private static bool IsAgentsHarnessCommand(string[] args) =>
        args.Length >= 3 &&
        string.Equals(args[0], "agents", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(args[1], "harness", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(args[2], "run", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unknown options also count as needing a value. "--foo bar" consumes "bar" and then fails as
    /// unrecognized, while a trailing "--foo" fails with "--foo requires a value.".
    /// </summary>
    private static bool RequiresValue(string optionName) =>
        optionName is not ("--force" or "--help");

    public static string GetUsage() => UsageText;
}
