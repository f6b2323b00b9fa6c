/*
 * Turns the raw argument array for the incidents integration command into either a validated
 * options object or a failure result. Parse checks the fixed prefix, then the help flag, then the
 * subcommand, in that order. It then walks the remaining tokens as options, using ReadOption to
 * split each one into a name and a value, and TryParseProvider to read the provider enum. Every
 * failure is returned rather than thrown and passes true as its second argument; a help request is
 * a failure with a null message. Checks that depend on the subcommand run only after all options
 * are read, so option order does not matter.
 */
using System;
using System.Linq;
using WelsaTo.Cli.Models;
using WelsaTo.Core.Enums;

namespace WelsaTo.Cli.Services;

public static class IntegrationIncidentsCommandParser
{
    /// <summary>
    /// GetUsage returns this text unchanged, and Parse never puts it in a result. The 168-hour
    /// default it mentions is not applied here: hours stays null when --hours is absent.
    /// </summary>
    private const string UsageText = @"Usage:
  welsato incidents integration summary [options]
  welsato incidents integration export [options]

Options:
  --workspace-id <guid>    Workspace identifier (used for RBAC token resolution).
  --api-base-url <uri>     WelsaTo API base URL.
  --access-token <token>   Bearer token for the WelsaTo API.
  --provider <name>        Provider filter (Jira or AzureDevOps).
  --project-key <key>      Project key filter.
  --hours <number>         Lookback window in hours (default 168).
  --output <json|table>    Output format for summaries (defaults to json).
  --file <path>            CSV output file path (export only).
  --help                   Display this message.";

    public static IntegrationIncidentsCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return IntegrationIncidentsCommandParseResult.Failure("No command provided.", true);
        }

        if (!IsIntegrationIncidentsCommand(args))
        {
            return IntegrationIncidentsCommandParseResult.Failure("Unsupported command. Use 'welsato incidents integration'.", true);
        }

        // The whole array is scanned, so a help flag anywhere beats later errors. For example,
        // "incidents integration --hours -h" returns the help result instead of a missing-value
        // failure, and this check runs before a subcommand is required.
        if (ContainsHelpFlag(args))
        {
            return IntegrationIncidentsCommandParseResult.Failure(null, true);
        }

        // This is reached only when the first two tokens matched, so here exactly two tokens are
        // present.
        if (args.Length < 3)
        {
            return IntegrationIncidentsCommandParseResult.Failure(
                "An integration incidents subcommand is required (summary or export).",
                true);
        }

        // Matching is case-insensitive, so "Export" works, but the error below echoes the token as
        // typed. Option names in the loop, by contrast, are matched case-sensitively.
        var subcommand = args[2].ToLowerInvariant();
        var command = subcommand switch
        {
            "summary" => IntegrationIncidentsCommand.Summary,
            "export" => IntegrationIncidentsCommand.Export,
            _ => (IntegrationIncidentsCommand?)null
        };

        if (command is null)
        {
            return IntegrationIncidentsCommandParseResult.Failure(
                $"Unsupported subcommand '{args[2]}'.",
                true);
        }

        // Each option fills one of these. A repeated option overwrites the earlier value, and an
        // absent one stays null.
        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        ProjectSystemType? provider = null;
        string? projectKey = null;
        int? hours = null;
        string? outputFormat = null;
        string? filePath = null;

        for (var i = 3; i < args.Length; i++)
        {
            var current = args[i];
            // Bare tokens are rejected, so a value can only follow its option directly. A value
            // that itself starts with "--" must use the --name=value form.
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                return IntegrationIncidentsCommandParseResult.Failure($"Unexpected argument '{current}'.", true);
            }

            // consumedNext means the following token was this option's value, so the extra
            // increment skips it.
            var (optionName, optionValue, consumedNext) = ReadOption(args, i);
            if (consumedNext)
            {
                i++;
            }

            switch (optionName)
            {
                case "--workspace-id":
                    // Both the "=" form with nothing after it ("--workspace-id=") and an option
                    // with no following value reach this check as blank or null.
                    if (string.IsNullOrWhiteSpace(optionValue) || !Guid.TryParse(optionValue, out var workspaceGuid))
                    {
                        return IntegrationIncidentsCommandParseResult.Failure("--workspace-id requires a valid GUID value.", true);
                    }

                    workspaceId = workspaceGuid;
                    break;
                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return IntegrationIncidentsCommandParseResult.Failure("--api-base-url requires a value.", true);
                    }

                    apiBaseUrl = optionValue.Trim();
                    break;
                case "--access-token":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return IntegrationIncidentsCommandParseResult.Failure("--access-token requires a value.", true);
                    }

                    accessToken = optionValue.Trim();
                    break;
                case "--provider":
                    if (string.IsNullOrWhiteSpace(optionValue) || !TryParseProvider(optionValue, out var providerValue))
                    {
                        return IntegrationIncidentsCommandParseResult.Failure(
                            "--provider must be Jira or AzureDevOps.",
                            true);
                    }

                    provider = providerValue;
                    break;
                case "--project-key":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return IntegrationIncidentsCommandParseResult.Failure("--project-key requires a value.", true);
                    }

                    projectKey = optionValue.Trim();
                    break;
                case "--hours":
                    // Zero, negative numbers and numbers outside the int range (TryParse fails on
                    // overflow) all produce this one message.
                    if (string.IsNullOrWhiteSpace(optionValue) || !int.TryParse(optionValue, out var hoursValue) || hoursValue <= 0)
                    {
                        return IntegrationIncidentsCommandParseResult.Failure(
                            "--hours requires a positive integer value.",
                            true);
                    }

                    hours = hoursValue;
                    break;
                case "--output":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return IntegrationIncidentsCommandParseResult.Failure("--output requires a value.", true);
                    }

                    // The trimmed text keeps its original case, so "TABLE" is accepted and stored
                    // as "TABLE", not normalized.
                    outputFormat = optionValue.Trim();
                    if (!string.Equals(outputFormat, "json", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(outputFormat, "table", StringComparison.OrdinalIgnoreCase))
                    {
                        return IntegrationIncidentsCommandParseResult.Failure(
                            "--output must be json or table.",
                            true);
                    }

                    break;
                case "--file":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return IntegrationIncidentsCommandParseResult.Failure("--file requires a CSV output path.", true);
                    }

                    filePath = optionValue.Trim();
                    break;
                // Unknown names fail here, including wrong-case spellings such as "--Hours".
                default:
                    return IntegrationIncidentsCommandParseResult.Failure($"Unrecognized option '{optionName}'.", true);
            }
        }

        // The object is built before the cross-option checks, so it is discarded if either of
        // those checks fails.
        var options = new IntegrationIncidentsCliOptions(
            command.Value,
            workspaceId,
            apiBaseUrl,
            accessToken,
            provider,
            projectKey,
            hours,
            outputFormat,
            filePath);

        // Summary accepts --output but not --file, and export accepts the reverse. These rules
        // need the full option set, so they run after the loop.
        if (command == IntegrationIncidentsCommand.Summary && !string.IsNullOrWhiteSpace(filePath))
        {
            return IntegrationIncidentsCommandParseResult.Failure("--file is only supported for export.", true);
        }

        if (command == IntegrationIncidentsCommand.Export && !string.IsNullOrWhiteSpace(outputFormat))
        {
            return IntegrationIncidentsCommandParseResult.Failure("--output is only supported for summary.", true);
        }

        return IntegrationIncidentsCommandParseResult.Success(options);
    }

    public static string GetUsage()
    {
        return UsageText;
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        // This also matches a flag given as another option's value, and it ignores case, so
        // "--HELP" counts.
        return args.Any(arg =>
            string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsIntegrationIncidentsCommand(string[] args)
    {
        // The length test comes first so the index reads cannot go out of range. Both words are
        // compared ignoring case.
        return args.Length >= 2 &&
               string.Equals(args[0], "incidents", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(args[1], "integration", StringComparison.OrdinalIgnoreCase);
    }

    private static (string optionName, string? optionValue, bool consumedNext) ReadOption(string[] args, int index)
    {
        string option = args[index];
        // Every token that reaches here starts with "--", so any "=" found is at index 2 or later
        // and passes the separator > 1 test. For example, "--hours=24" splits at 7 into "--hours"
        // and "24", and "--hours=" gives an empty value. Only the first "=" splits, so
        // "--file=a=b.csv" gives "a=b.csv".
        int separator = option.IndexOf('=');
        if (separator > 1)
        {
            string name = option.Substring(0, separator);
            string value = option.Substring(separator + 1);
            return (name, value, false);
        }

        // Otherwise the next token is taken as the value unless it looks like an option. If there
        // is no such token, the value is null and the caller reports it as missing.
        if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            return (option, args[index + 1], true);
        }

        return (option, null, false);
    }

    private static bool TryParseProvider(string value, out ProjectSystemType provider)
    {
        // Dashes and underscores are removed first, so "azure-devops" and "AZURE_DEVOPS" both
        // parse as AzureDevOps. Numeric strings pass Enum.TryParse, so the value must be defined.
        string normalized = value
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal);

        return Enum.TryParse(normalized, ignoreCase: true, out provider) && Enum.IsDefined(provider);
    }
}
