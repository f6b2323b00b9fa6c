/*
 * Turns raw command-line arguments into McpAgentsCliOptions, or into a failure that tells the
 * caller whether to show usage. Checks run in a fixed order: empty input, a help flag anywhere,
 * the "mcp agents" prefix, the "list" subcommand, and then a scan of the remaining arguments as
 * options. Options take the form "--name value" or "--name=value". Only syntax is checked here,
 * namely GUID format for the workspace id and non-blank values; URL absoluteness and output-format
 * names are left to McpAgentsCommandHandler.
 */
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses <c>mcp agents</c> command-line arguments into strongly typed options.
/// </summary>
public sealed class McpAgentsCommandParser
{
    /// <summary>
    /// The closing quotes sit at column zero, so no indentation is stripped and the text is printed
    /// exactly as laid out.
    /// </summary>
    private const string UsageText = """
Usage:
  welsato mcp agents list [options]

Options:
  --workspace-id <guid>       Workspace identifier used for RBAC token resolution.
  --api-base-url <uri>        WelsaTo API base URL (defaults to https://localhost:5001).
  --access-token <token>      Bearer token for the WelsaTo API.
  --capability <id>           Filter results to agents advertising the capability.
  --repository-type <id>      Filter results to agents supporting the repository type.
  --output <json|table>       Output format (defaults to table).
  --help                      Display this message.
""";

    /// <summary>
    /// Parses the provided command-line arguments.
    /// </summary>
    /// <param name="args">Raw CLI arguments.</param>
    /// <returns>A <see cref="McpAgentsCommandParseResult"/> describing the outcome.</returns>
    public static McpAgentsCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return McpAgentsCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // Help wins over every other check, so even "foo -h" returns usage, with a null message,
        // instead of an error.
        if (ContainsHelpFlag(args))
        {
            return McpAgentsCommandParseResult.Failure(null, showUsage: true);
        }

        if (!IsMcpAgentsCommand(args))
        {
            return McpAgentsCommandParseResult.Failure("Unsupported command. Use 'welsato mcp agents'.", showUsage: true);
        }

        // Reached by "mcp agents" with nothing after it.
        if (args.Length < 3)
        {
            return McpAgentsCommandParseResult.Failure("A subcommand is required (list).", showUsage: true);
        }

        var subcommand = args[2];
        if (!string.Equals(subcommand, "list", StringComparison.OrdinalIgnoreCase))
        {
            return McpAgentsCommandParseResult.Failure($"Unsupported subcommand '{subcommand}'.", showUsage: true);
        }

        // The record starts empty and is filled with a single with-expression at the end, after
        // every option has parsed.
        var options = new McpAgentsCliOptions();
        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        string? capability = null;
        string? repositoryType = null;
        string? outputFormat = null;

        // Index 3 skips the "mcp", "agents" and "list" tokens already checked.
        for (int i = 3; i < args.Length; i++)
        {
            var arg = args[i];

            // Values taken by a previous option are skipped via ++i, so any other token without a
            // "--" prefix is a stray positional argument.
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                return McpAgentsCommandParseResult.Failure($"Unexpected argument '{arg}'.", showUsage: true);
            }

            string optionName;
            string? optionValue = null;

            // Any '=' in an option token is at index 2 or later, so this splits at the first one:
            // "--output=json" gives name "--output" and value "json", and "--capability=" gives an
            // empty value that fails below.
            var separatorIndex = arg.IndexOf('=');
            if (separatorIndex > 1)
            {
                optionName = arg[..separatorIndex];
                optionValue = arg[(separatorIndex + 1)..];
            }
            else
            {
                optionName = arg;
                // The next token becomes the value unless it starts with "--", so "--capability
                // --output json" leaves capability without a value; a value beginning with "--"
                // can only be passed with '='.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    optionValue = args[++i];
                }
            }

            // Option names are matched case-sensitively, so "--Output" is unrecognized.
            switch (optionName)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out var parsedId))
                    {
                        return McpAgentsCommandParseResult.Failure("--workspace-id requires a valid GUID value.", showUsage: true);
                    }

                    // A repeated option overwrites the earlier value, so the last occurrence wins.
                    workspaceId = parsedId;
                    break;
                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return McpAgentsCommandParseResult.Failure("--api-base-url requires a value.", showUsage: true);
                    }

                    // Not checked for being an absolute URI here; McpAgentsCommandHandler rejects
                    // it later with exit code 1.
                    apiBaseUrl = optionValue.Trim();
                    break;
                case "--access-token":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return McpAgentsCommandParseResult.Failure("--access-token requires a value.", showUsage: true);
                    }

                    accessToken = optionValue.Trim();
                    break;
                case "--capability":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return McpAgentsCommandParseResult.Failure("--capability requires a value.", showUsage: true);
                    }

                    capability = optionValue.Trim();
                    break;
                case "--repository-type":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return McpAgentsCommandParseResult.Failure("--repository-type requires a value.", showUsage: true);
                    }

                    repositoryType = optionValue.Trim();
                    break;
                case "--output":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return McpAgentsCommandParseResult.Failure("--output requires a value (json or table).", showUsage: true);
                    }

                    outputFormat = optionValue.Trim();
                    break;
                default:
                    return McpAgentsCommandParseResult.Failure($"Unrecognized option '{optionName}'.", showUsage: true);
            }
        }

        options = options with
        {
            WorkspaceId = workspaceId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            Capability = capability,
            RepositoryType = repositoryType,
            OutputFormat = outputFormat
        };

        return McpAgentsCommandParseResult.Success(options);
    }

    /// <summary>
    /// Scans every argument, including values, so passing "-h" as an option value also triggers
    /// usage.
    /// </summary>
    private static bool ContainsHelpFlag(string[] args)
        => args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both tokens compare case-insensitively, so "MCP Agents list" is accepted.
    /// </summary>
    private static bool IsMcpAgentsCommand(string[] args)
        => args.Length >= 2
           && string.Equals(args[0], "mcp", StringComparison.OrdinalIgnoreCase)
           && string.Equals(args[1], "agents", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the usage text that should be displayed for <c>mcp agents</c>.
    /// </summary>
    public static string GetUsage() => UsageText;
}
