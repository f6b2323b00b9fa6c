/*
 * Turns the command-line words of `welsato agents init` into an AgentInitCliOptions value, or into
 * a failure result that carries an error message or a null message for help. Parse checks the
 * whole argument list in a fixed order: empty input, a help flag anywhere, the two command words,
 * then each option token from the third word on, and finally the one required option. Options take
 * their value either inline after "=" or from the next token. Every failure result, help included,
 * passes true as its second argument. GetUsage exposes the fixed help text.
 */
using System;
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class AgentInitCommandParser
{
    private const string UsageText = "Usage:\n  welsato agents init --name <name> [options]\n\nOptions:\n  --name <value>           Agent display name used across generated files.\n  --description <value>    Optional agent description.\n  --directory <path>       Output directory for the generated project.\n  --author <value>         Author metadata recorded in package files.\n  --repository <url>       Repository URL captured in generated documentation.\n  --language <value>       Template language (currently supports 'typescript').\n  --force                  Overwrite files in an existing directory.\n  --help                   Display this message.";

    /// <summary>
    /// Example: ["agents","init","--name"," Bot ","--force"] yields Name "Bot" and Force true,
    /// while ["agents","init","--force"] passes the option loop and then fails the name check.
    /// </summary>
    public static AgentInitCommandParseResult Parse(string[]? args)
    {
        if (args is null || args.Length == 0)
        {
            return AgentInitCommandParseResult.Failure("No command provided.", true);
        }

        // Help is tested before the command words, so "foo --help" returns the help result rather
        // than an unsupported-command error.
        if (ContainsHelpFlag(args))
        {
            return AgentInitCommandParseResult.Failure(null, true);
        }

        if (!IsAgentsInitCommand(args))
        {
            return AgentInitCommandParseResult.Failure(
                "Unsupported command. Use 'welsato agents init'.",
                true);
        }

        var options = new AgentInitCliOptions();

        // Index 2 skips "agents" and "init", which IsAgentsInitCommand has already matched.
        for (var index = 2; index < args.Length; index++)
        {
            var current = args[index];
            // Bare words are never taken as values here; only the value-consuming branch below can
            // swallow a token that lacks "--".
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                return AgentInitCommandParseResult.Failure(
                    $"Unexpected argument '{current}'.",
                    true);
            }

            var optionName = current;
            string? value = null;

            var equalsIndex = current.IndexOf('=');
            // An index above 1 means the "=" follows the leading dashes. For example, "--name=Bot"
            // splits at index 6 into "--name" and "Bot", while "--name=" gives an empty value that
            // the switch rejects.
            if (equalsIndex > 1)
            {
                optionName = current[..equalsIndex];
                value = current[(equalsIndex + 1)..];
            }
            else if (RequiresValue(optionName))
            {
                // A next token that starts with "--" counts as another option, so "--name --force"
                // fails here; a single-dash token such as "-x" is accepted as a value.
                if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    return AgentInitCommandParseResult.Failure(
                        $"{optionName} requires a value.",
                        true);
                }

                // Pre-increment moves the loop past the consumed value token.
                value = args[++index];
            }

            // Matching is ordinal and case-sensitive, and a repeated option overwrites the earlier
            // one, so the last --name wins; every stored value is trimmed.
            switch (optionName)
            {
                case "--name":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentInitCommandParseResult.Failure("--name requires a value.", true);
                    }

                    options.Name = value!.Trim();
                    break;

                case "--description":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentInitCommandParseResult.Failure("--description requires a value.", true);
                    }

                    options.Description = value!.Trim();
                    break;

                case "--directory":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentInitCommandParseResult.Failure("--directory requires a value.", true);
                    }

                    options.OutputDirectory = value!.Trim();
                    break;

                case "--author":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentInitCommandParseResult.Failure("--author requires a value.", true);
                    }

                    options.Author = value!.Trim();
                    break;

                case "--repository":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentInitCommandParseResult.Failure("--repository requires a value.", true);
                    }

                    options.RepositoryUrl = value!.Trim();
                    break;

                case "--language":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return AgentInitCommandParseResult.Failure("--language requires a value.", true);
                    }

                    options.Language = value!.Trim();
                    break;

                // The inline value is ignored here, so "--force=no" still sets Force.
                case "--force":
                    options.Force = true;
                    break;

                // Only an inline form such as "--help=x" reaches this case, because an exact
                // "--help" in any casing was already caught by ContainsHelpFlag.
                case "--help":
                    return AgentInitCommandParseResult.Failure(null, true);

                default:
                    return AgentInitCommandParseResult.Failure(
                        $"Unrecognized option '{optionName}'.",
                        true);
            }
        }

        // Name is the only option that must be present; language, directory and the other values
        // stay unset when omitted.
        if (string.IsNullOrWhiteSpace(options.Name))
        {
            return AgentInitCommandParseResult.Failure(
                "Agent name is required. Use '--name <value>'.",
                true);
        }

        return AgentInitCommandParseResult.Success(options);
    }

    /// <summary>
    /// Scans every token, values included, so "--description -h" also produces the help result.
    /// </summary>
    private static bool ContainsHelpFlag(string[] args)
        => args.Any(arg =>
            string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the first two words are checked; any third word goes to the option loop, where a bare
    /// word fails as unexpected.
    /// </summary>
    private static bool IsAgentsInitCommand(string[] args)
        => args.Length >= 2 &&
           string.Equals(args[0], "agents", StringComparison.OrdinalIgnoreCase) &&
           string.Equals(args[1], "init", StringComparison.OrdinalIgnoreCase);

    private static bool RequiresValue(string optionName)
        => optionName switch
        {
            "--force" => false,
            "--help" => false,
            _ => true
        };

    public static string GetUsage() => UsageText;
}
