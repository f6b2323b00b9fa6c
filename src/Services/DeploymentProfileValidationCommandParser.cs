/*
 * Turns the raw argument array into options for the deploy validate-profile command, or into a
 * failure that carries a message and a show-usage flag. It checks for empty input, then for a help
 * flag anywhere, then that the first two tokens name the command, ignoring case. It then reads the
 * remaining tokens as "--name=value" or "--name value" pairs and accepts only --profile, which is
 * also required. Every failure asks for usage to be shown.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses CLI arguments for the "deploy validate-profile" command.
/// </summary>
public static class DeploymentProfileValidationCommandParser
{
    private const string UsageText = "Usage:\n" +
                                     "  welsato deploy validate-profile --profile <path>\n\n" +
                                     "Options:\n" +
                                     "  --profile <path>     Path to the deployment profile JSON file.\n" +
                                     "  --help               Display this message.";

    public static string GetUsage() => UsageText;

    public static DeploymentProfileValidationCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return DeploymentProfileValidationCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // The help scan covers all arguments and runs before the command check, so "-h" anywhere,
        // even right after --profile, returns usage with a null message.
        if (ContainsHelpFlag(args))
        {
            return DeploymentProfileValidationCommandParseResult.Failure(null, showUsage: true);
        }

        if (!IsDeployValidateProfileCommand(args))
        {
            return DeploymentProfileValidationCommandParseResult.Failure("Unsupported command. Use 'welsato deploy validate-profile'.", showUsage: true);
        }

        var options = new DeploymentProfileValidationCliOptions();

        // Starts at index 2 to skip the two command words that were already matched.
        for (var i = 2; i < args.Length; i++)
        {
            var token = args[i];
            // A token without "--" that was not taken as a value is rejected, so a second bare
            // path after the profile value fails here.
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return DeploymentProfileValidationCommandParseResult.Failure($"Unexpected argument '{token}'.", showUsage: true);
            }

            string optionName;
            string? optionValue = null;

            var equalsIndex = token.IndexOf('=');
            // The name and value are split at the first '=', so "--profile=a=b" gives the value
            // "a=b", and "--profile=" gives an empty value that the check below rejects.
            if (equalsIndex > 1)
            {
                optionName = token[..equalsIndex];
                optionValue = token[(equalsIndex + 1)..];
            }
            else
            {
                optionName = token;
                // The next token is taken as the value only if it does not start with "--", so
                // "--profile --x" leaves the value null and fails with "requires a value".
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    optionValue = args[++i];
                }
            }

            // Option names are matched case-sensitively here, unlike the command words and the
            // help flags.
            switch (optionName)
            {
                case "--profile":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return DeploymentProfileValidationCommandParseResult.Failure("--profile requires a value.", showUsage: true);
                    }

                    // A repeated --profile overwrites the earlier one, so the last value wins.
                    options.ProfilePath = optionValue.Trim();
                    break;
                default:
                    return DeploymentProfileValidationCommandParseResult.Failure($"Unknown option '{optionName}'.", showUsage: true);
            }
        }

        // Catches the case where no --profile option appeared at all.
        if (string.IsNullOrWhiteSpace(options.ProfilePath))
        {
            return DeploymentProfileValidationCommandParseResult.Failure("--profile is required.", showUsage: true);
        }

        return DeploymentProfileValidationCommandParseResult.Success(options);
    }

    private static bool IsDeployValidateProfileCommand(IReadOnlyList<string> args)
        => args.Count >= 2
           && string.Equals(args[0], "deploy", StringComparison.OrdinalIgnoreCase)
           && string.Equals(args[1], "validate-profile", StringComparison.OrdinalIgnoreCase);

    private static bool ContainsHelpFlag(IEnumerable<string> args)
        => args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)
           || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
}
