/*
 * Turns the argument array of a "streaming asyncapi export" invocation into either a
 * StreamingAsyncApiCliOptions object or a failure result. Parse checks the command words in a
 * fixed order: non-empty input, a leading "streaming", any --help, then "asyncapi" and "export".
 * It then walks the remaining tokens as options and writes each recognised value onto one options
 * object. Each failure stops parsing at the first problem and returns at once. The private helpers
 * match the leading word, look for --help anywhere, and map a format name to the output enum.
 */
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class StreamingAsyncApiCommandParser
{
    /// <summary>
    /// GetUsage returns this text unchanged. The defaults it names are not applied in this class;
    /// whatever StreamingAsyncApiCliOptions sets on construction is what callers get.
    /// </summary>
    private const string UsageText = @"Usage:
  welsato streaming asyncapi export [options]

Options:
  --output <path>                Optional file path for the generated document.
  --format <json|yaml>           Output format (default json).
  --asyncapi-version <value>     AsyncAPI spec version (default 2.6.0).
  --info-title <text>            Document title.
  --info-version <value>         Document semantic version.
  --info-description <text>      Document description text.
  --server-url <url>             Streaming server URL.
  --server-protocol <value>      Streaming server protocol (default amqp).
  --server-description <text>    Streaming server description.
  --terms-of-service <url>       Optional terms of service URL.
  --contact-name <text>          Optional contact name metadata.
  --contact-email <email>        Optional contact email metadata.
  --contact-url <url>            Optional contact URL metadata.
  --license-name <text>          Optional license name metadata.
  --license-url <url>            Optional license URL metadata.
  --include-samples <true|false> Include catalog sample payloads (default true).
  --help                         Display this message.";

    public static string GetUsage() => UsageText;

    /// <summary>
    /// Returns Success with a filled options object, or Failure with a message, and every Failure
    /// here passes true as its second argument. Command words are compared ignoring case, but
    /// option names in the switch must match exactly, so "--Output" is rejected as unsupported.
    /// </summary>
    public static StreamingAsyncApiCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return StreamingAsyncApiCommandParseResult.Failure("No command provided.", true);
        }

        if (!IsStreamingCommand(args))
        {
            return StreamingAsyncApiCommandParseResult.Failure("Unsupported command. Use 'welsato streaming asyncapi'.", true);
        }

        // The search covers every token and runs before the subcommand is checked, so "welsato
        // streaming foo --help" still gets help. Help comes back as a Failure with a null message
        // instead of an error text.
        if (ContainsHelpFlag(args))
        {
            return StreamingAsyncApiCommandParseResult.Failure(null, true);
        }

        // Reached only after the help check, so "welsato streaming --help" still prints plain
        // usage rather than this message.
        if (args.Length < 3)
        {
            return StreamingAsyncApiCommandParseResult.Failure("A streaming asyncapi subcommand is required (export).", true);
        }

        // Positions are fixed: the subcommand and action must be the second and third tokens, and
        // options are read only from index 3 on.
        var subcommand = args[1];
        var action = args[2];

        if (!string.Equals(subcommand, "asyncapi", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(action, "export", StringComparison.OrdinalIgnoreCase))
        {
            return StreamingAsyncApiCommandParseResult.Failure("Unsupported streaming asyncapi subcommand. Use 'export'.", true);
        }

        var options = new StreamingAsyncApiCliOptions();

        // Each pass consumes one option and possibly its value. A repeated option overwrites the
        // earlier value, because nothing checks whether a property was already set.
        for (var i = 3; i < args.Length; i++)
        {
            var current = args[i];
            // Bare tokens are rejected rather than collected, so a value must follow its option
            // directly. For example, "--output a.json b.json" fails on "b.json".
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                return StreamingAsyncApiCommandParseResult.Failure($"Unexpected argument '{current}'.", true);
            }

            string optionName = current;
            string? optionValue = null;
            // With "=", the token is split at the first equals sign: "--format=yaml" gives name
            // "--format" and value "yaml", and "--info-title=a=b" keeps "a=b" as the value.
            // Because the token starts with "--", any "=" sits at index 2 or later, so the > 1
            // test holds whenever an equals sign is present.
            var equalsIndex = current.IndexOf('=');
            if (equalsIndex > 1)
            {
                optionName = current[..equalsIndex];
                optionValue = current[(equalsIndex + 1)..];
            }
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                optionValue = args[++i];
            }

            // Each case below rejects a null or blank value, trims it and stores it. None checks
            // the content of URLs, emails or versions, so any non-blank text is accepted.
            switch (optionName)
            {
                case "--output":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--output requires a value.", true);
                    }
                    options.OutputPath = optionValue.Trim();
                    break;
                case "--format":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--format requires a value (json or yaml).", true);
                    }
                    // The value is trimmed before parsing, so " YAML " is accepted as yaml.
                    if (!TryParseFormat(optionValue.Trim(), out var format))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("Unsupported format. Valid values: json, yaml.", true);
                    }
                    options.Format = format;
                    break;
                case "--asyncapi-version":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--asyncapi-version requires a value.", true);
                    }
                    options.AsyncApiVersion = optionValue.Trim();
                    break;
                case "--info-title":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--info-title requires a value.", true);
                    }
                    options.InfoTitle = optionValue.Trim();
                    break;
                case "--info-version":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--info-version requires a value.", true);
                    }
                    options.InfoVersion = optionValue.Trim();
                    break;
                case "--info-description":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--info-description requires a value.", true);
                    }
                    options.InfoDescription = optionValue.Trim();
                    break;
                case "--server-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--server-url requires a value.", true);
                    }
                    options.ServerUrl = optionValue.Trim();
                    break;
                case "--server-protocol":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--server-protocol requires a value.", true);
                    }
                    options.ServerProtocol = optionValue.Trim();
                    break;
                case "--server-description":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--server-description requires a value.", true);
                    }
                    options.ServerDescription = optionValue.Trim();
                    break;
                case "--terms-of-service":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--terms-of-service requires a value.", true);
                    }
                    options.TermsOfService = optionValue.Trim();
                    break;
                case "--contact-name":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--contact-name requires a value.", true);
                    }
                    options.ContactName = optionValue.Trim();
                    break;
                case "--contact-email":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--contact-email requires a value.", true);
                    }
                    options.ContactEmail = optionValue.Trim();
                    break;
                case "--contact-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--contact-url requires a value.", true);
                    }
                    options.ContactUrl = optionValue.Trim();
                    break;
                case "--license-name":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--license-name requires a value.", true);
                    }
                    options.LicenseName = optionValue.Trim();
                    break;
                case "--license-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--license-url requires a value.", true);
                    }
                    options.LicenseUrl = optionValue.Trim();
                    break;
                case "--include-samples":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--include-samples requires a value of true or false.", true);
                    }
                    // bool.TryParse ignores case, so "True" and "FALSE" are accepted, while "1",
                    // "yes" or "no" fail with this message.
                    if (!bool.TryParse(optionValue.Trim(), out var include))
                    {
                        return StreamingAsyncApiCommandParseResult.Failure("--include-samples must be true or false.", true);
                    }
                    options.IncludeSamples = include;
                    break;
                // Unknown names fail here even when a value was consumed with them. The message
                // shows the name without any "=value" part.
                default:
                    return StreamingAsyncApiCommandParseResult.Failure($"Unsupported option '{optionName}'.", true);
            }
        }

        // Reached when every token from index 3 on was a known option with a valid value. With no
        // options at all, the options object comes back exactly as constructed.
        return StreamingAsyncApiCommandParseResult.Success(options);
    }

    /// <summary>
    /// Compares the first token with "streaming", ignoring case.
    /// </summary>
    private static bool IsStreamingCommand(IReadOnlyList<string> args)
        => args.Count > 0 && string.Equals(args[0], "streaming", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches whole tokens only, ignoring case, so "--HELP" counts but "--help=1" does not.
    /// </summary>
    private static bool ContainsHelpFlag(IEnumerable<string> args)
        => args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps a name to the output enum, ignoring case. When it returns false, the out value is set
    /// to Json only because an out parameter must be assigned, and Parse discards it.
    /// </summary>
    private static bool TryParseFormat(string value, out StreamingAsyncApiOutputFormat format)
    {
        switch (value.ToLowerInvariant())
        {
            case "json":
                format = StreamingAsyncApiOutputFormat.Json;
                return true;
            case "yaml":
                format = StreamingAsyncApiOutputFormat.Yaml;
                return true;
            default:
                format = StreamingAsyncApiOutputFormat.Json;
                return false;
        }
    }
}
