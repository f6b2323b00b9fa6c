/*
 * Turns the argument array of a `templates dashboard` invocation into a success result carrying a
 * TemplateDashboardCliOptions record, or a failure result with an optional message and a show-help
 * flag. Parse checks the first two words, then any help flag, then the subcommand at position 2.
 * It then walks the remaining tokens as long options and returns on the first bad one. Option
 * values are gathered into locals and copied onto the options record only after every token has
 * passed, so a failure never carries partial options.
 */
using System;
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>Parses <c>welsato templates dashboard</c> subcommands and their flags.</summary>
public sealed class TemplateDashboardCommandParser
{
    /// <summary>
    /// The option names listed here match the case labels in Parse's option switch.
    /// </summary>
    private const string UsageText = "Usage:\n  welsato templates dashboard export [options]\n\nOptions:\n  --workspace-id <guid>       Workspace identifier.\n  --api-base-url <uri>        WelsaTo API base URL.\n  --access-token <token>      Bearer token for the WelsaTo API.\n  --output <table|json|csv>   Output format (defaults to table).\n  --team <filter>             Optional team name filter (case-insensitive substring).\n  --help                      Display this message.";

    /// <summary>Parses CLI arguments into a <see cref="TemplateDashboardCliOptions" /> instance.</summary>
    /// <param name="args">Arguments including the command name itself.</param>
    /// <returns>A TemplateDashboardCommandParser result describing success or failure.</returns>
    public static TemplateDashboardCommandParseResult Parse(string[] args)
    {
        // Null and empty arrays both fail here, before any index access below.
        if (args == null || args.Length == 0)
        {
            return TemplateDashboardCommandParseResult.Failure("No command provided.", showHelp: true);
        }

        // Command words are compared case-insensitively, so `Templates DASHBOARD` is accepted, and
        // fewer than two arguments fails this check.
        if (!IsTemplatesDashboardCommand(args))
        {
            return TemplateDashboardCommandParseResult.Failure("Unsupported command. Use 'welsato templates dashboard'.", showHelp: true);
        }

        // Handle --help flag explicitly
        if (ContainsHelpFlag(args))
        {
            // A null message with showHelp set means help was asked for rather than an error. The
            // flag is found anywhere in args, even in a value position. This check runs before the
            // subcommand check, so `templates dashboard --help` returns help without a subcommand.
            return TemplateDashboardCommandParseResult.Failure(null, showHelp: true);
        }

        // Require a subcommand
        if (args.Length < 3)
        {
            // Reached for exactly `templates dashboard` with nothing after it.
            return TemplateDashboardCommandParseResult.Failure(
                "A dashboard subcommand is required (export).",
                showHelp: true);
        }

        var subCommandName = args[2];
        TemplateDashboardCommand command;

        // Subcommands match case-insensitively and `export` is the only one, so anything else
        // fails here, including an option such as `--output` placed first.
        switch (subCommandName.ToLowerInvariant())
        {
            case "export":
                command = TemplateDashboardCommand.Export;
                break;
            default:
                return TemplateDashboardCommandParseResult.Failure(
                    $"Unsupported subcommand '{subCommandName}'.",
                    showHelp: true);
        }

        var options = new TemplateDashboardCliOptions { Command = command };
        // Each option is held in a nullable local; one that never appears stays null in the
        // result, and this parser enforces no required option.
        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        TemplateDashboardOutputFormat? outputFormat = null;
        string? teamFilter = null;

        // Options start after the three command words, and a repeated option overwrites its
        // earlier value.
        for (var i = 3; i < args.Length; i++)
        {
            var token = args[i];
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                // Bare words reach this check only when they were not consumed as an option's
                // value in the step below.
                return TemplateDashboardCommandParseResult.Failure($"Unexpected argument '{token}'.", showHelp: true);
            }

            // Parse --option=value syntax
            string optionName;
            string? value = null;

            // Only the first '=' splits, so `--team=a=b` gives name `--team` and value `a=b`,
            // while `--team=` gives an empty value that fails that option's check.
            var equalsIndex = token.IndexOf('=');
            if (equalsIndex > 1)
            {
                optionName = token[..equalsIndex];
                value = token[(equalsIndex + 1)..];
            }
            else
            {
                optionName = token;
                // Take the next argument as the value if it doesn't look like an option
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    // A value that itself begins with `--` cannot be given this way and needs the
                    // `=` form. A value is taken even for an unknown option, so `--foo bar`
                    // consumes `bar` before failing as unrecognized.
                    value = args[++i];
                }
            }

            // Option names compare ordinally and case-sensitively, unlike the command words, so
            // `--Team` is unrecognized.
            switch (optionName)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var parsedWorkspace))
                    {
                        return TemplateDashboardCommandParseResult.Failure("--workspace-id requires a valid GUID value.", showHelp: true);
                    }

                    workspaceId = parsedWorkspace;
                    break;
                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return TemplateDashboardCommandParseResult.Failure("--api-base-url requires a value.", showHelp: true);
                    }

                    // The value is trimmed but not checked as a URI here.
                    apiBaseUrl = value.Trim();
                    break;
                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return TemplateDashboardCommandParseResult.Failure("--access-token requires a value.", showHelp: true);
                    }

                    accessToken = value.Trim();
                    break;
                case "--output":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return TemplateDashboardCommandParseResult.Failure("--output requires a value (table, json, or csv).", showHelp: true);
                    }

                    // Trimming and lowercasing let `JSON` or ` csv ` through. An unknown name maps
                    // to null so the check below can reject it, quoting the value as typed.
                    outputFormat = value.Trim().ToLowerInvariant() switch
                    {
                        "table" => TemplateDashboardOutputFormat.Table,
                        "json" => TemplateDashboardOutputFormat.Json,
                        "csv" => TemplateDashboardOutputFormat.Csv,
                        _ => null
                    };
                    if (outputFormat is null)
                    {
                        return TemplateDashboardCommandParseResult.Failure($"Unsupported output format '{value}'.", showHelp: true);
                    }

                    break;
                case "--team":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return TemplateDashboardCommandParseResult.Failure("--team requires a value.", showHelp: true);
                    }

                    teamFilter = value.Trim();
                    break;
                default:
                    return TemplateDashboardCommandParseResult.Failure(
                        $"Unrecognized option '{optionName}'.",
                        showHelp: true);
            }
        }

        // Copies the collected values onto the record in one `with` expression, keeping the
        // Command set at construction.
        options = options with
        {
            WorkspaceId = workspaceId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            OutputFormat = outputFormat,
            TeamFilter = teamFilter
        };

        return TemplateDashboardCommandParseResult.Success(options);
    }

    /// <summary>Returns a static help string describing the <c>templates dashboard</c> subcommands and flags.</summary>
    /// <returns>A string containing usage information for the dashboard subcommands.</returns>
    public static string GetUsage()
    {
        return UsageText;
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        return args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsTemplatesDashboardCommand(string[] args)
    {
        return args.Length >= 2 &&
               string.Equals(args[0], "templates", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(args[1], "dashboard", StringComparison.OrdinalIgnoreCase);
    }
}
