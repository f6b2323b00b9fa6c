using System;
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Parses command-line arguments for the <c>welsato doctor run</c> command.
/// </summary>
public sealed class DoctorCommandParser
{
    private const string UsageText = """
Usage:
  welsato doctor run [options]

Options:
  --workspace-id <guid>       Workspace identifier (falls back to config).
  --api-base-url <uri>        WelsaTo API base URL.
  --access-token <token>      Bearer token for the WelsaTo API.
  --output <table|json>       Output format.
  --help                      Display this message.
""";

    public static DoctorCommandParseResult Parse(string[] args)
    {
        // An empty argument list is treated as a usage error.
        if (args is null || args.Length == 0)
        {
            return DoctorCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // Help wins anywhere, even in value position as in "--access-token -h", and returns no
        // error message.
        if (args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase)))
        {
            return DoctorCommandParseResult.Failure(null, showUsage: true);
        }

        // The command and subcommand are case-insensitive, but option names are matched with the
        // case as written.
        if (!string.Equals(args[0], "doctor", StringComparison.OrdinalIgnoreCase))
        {
            return DoctorCommandParseResult.Failure("Unsupported command. Use 'welsato doctor run'.", showUsage: true);
        }

        if (args.Length < 2)
        {
            return DoctorCommandParseResult.Failure("A doctor subcommand is required (run).", showUsage: true);
        }

        if (!string.Equals(args[1], "run", StringComparison.OrdinalIgnoreCase))
        {
            return DoctorCommandParseResult.Failure($"Unsupported doctor subcommand '{args[1]}'.", showUsage: true);
        }

        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;
        DoctorOutputFormat? output = null;

        // Options start after "doctor run"; any bare word is rejected, and a repeated option keeps
        // its last value.
        for (var index = 2; index < args.Length; index++)
        {
            var raw = args[index];
            if (!raw.StartsWith("--", StringComparison.Ordinal))
            {
                return DoctorCommandParseResult.Failure($"Unexpected argument '{raw}'.", showUsage: true);
            }

            string optionName;
            string? value = null;
            var equalsIndex = raw.IndexOf('=');
            if (equalsIndex > 1)
            {
                optionName = raw[..equalsIndex];
                value = raw[(equalsIndex + 1)..];
            }
            else
            {
                optionName = raw;
                // The next argument becomes the value only if it does not start with "--"; such
                // values need the = form. With no value, value stays null and each option rejects
                // it.
                if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    value = args[++index];
                }
            }

            switch (optionName)
            {
                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var workspaceGuid))
                    {
                        return DoctorCommandParseResult.Failure("--workspace-id requires a valid GUID value.", showUsage: true);
                    }

                    workspaceId = workspaceGuid;
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return DoctorCommandParseResult.Failure("--api-base-url requires a value.", showUsage: true);
                    }

                    // Only emptiness is checked here; the handler checks that the URI is absolute.
                    apiBaseUrl = value.Trim();
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return DoctorCommandParseResult.Failure("--access-token requires a value.", showUsage: true);
                    }

                    accessToken = value.Trim();
                    break;

                case "--output":
                    // Trimmed and case-insensitive; a missing value maps to null and fails.
                    output = value?.Trim().ToLowerInvariant() switch
                    {
                        "table" => DoctorOutputFormat.Table,
                        "json" => DoctorOutputFormat.Json,
                        _ => null
                    };
                    if (output is null)
                    {
                        return DoctorCommandParseResult.Failure("Unsupported output format. Use 'table' or 'json'.", showUsage: true);
                    }

                    break;

                default:
                    return DoctorCommandParseResult.Failure($"Unrecognized option '{optionName}'.", showUsage: true);
            }
        }

        // Options that were not given stay null, so the handler applies its configuration and
        // default fallbacks.
        return DoctorCommandParseResult.Success(new DoctorCliOptions
        {
            Command = DoctorCommand.Run,
            WorkspaceId = workspaceId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken,
            OutputFormat = output
        });
    }

    public static string GetUsage() => UsageText;
}
