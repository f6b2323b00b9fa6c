/*
 * Parses the argument array for the secret-storage command into a SecretStorageCommandParseResult:
 * a failure with an optional message and a usage flag, or a success carrying
 * SecretStorageCliOptions. Parse checks the command word, then the help flag, then the subcommand.
 * It then reads the remaining tokens as --key value or --key=value pairs into locals and copies
 * them onto the options record at the end. The first bad token ends parsing with a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelsaTo.Cli.Models;

namespace WelsaTo.Cli.Services;

public sealed class SecretStorageCommandParser
{
    /// <summary>
    /// The defaults named here, such as a page size of 500, are not applied by Parse, which leaves
    /// any unset option null.
    /// </summary>
    private const string UsageText =
        """
Usage:
  welsato secret-storage validate [options]
  welsato secret-storage backfill [options]

Options:
  --connection-string <value>     SQL connection string override.
  --master-key <base64>            Secret protection master key.
  --retired-master-key <base64>    Retired master key (repeatable).
  --page-size <int>                Page size for scan (default 500).
  --require-fips <true|false>      Require FIPS-compliant cryptography.
  --output <table|json>            Output format (defaults to table).
  --help                           Display this message.
""";

    public static SecretStorageCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return SecretStorageCommandParseResult.Failure("No command provided.", showUsage: true);
        }

        // The command word is checked before the help flag, so a lone --help with no
        // secret-storage word fails as an unsupported command instead of only printing usage.
        if (!IsSecretStorageCommand(args))
        {
            return SecretStorageCommandParseResult.Failure("Unsupported command. Use 'welsato secret-storage'.", showUsage: true);
        }

        // Any argument equal to --help or -h, including one given as an option value, gives a
        // failure with a null message, so only the usage text is shown.
        if (ContainsHelpFlag(args))
        {
            return SecretStorageCommandParseResult.Failure(null, showUsage: true);
        }

        if (args.Length < 2)
        {
            return SecretStorageCommandParseResult.Failure("A secret-storage subcommand is required (validate or backfill).", showUsage: true);
        }

        var subcommandArg = args[1];
        // The default arm maps unknown words to Validate only so the switch covers every input;
        // the check below rejects them. Case is folded, so BACKFILL maps to Backfill, while scan
        // maps to Validate and is then rejected.
        var command = subcommandArg.ToLowerInvariant() switch
        {
            "validate" => SecretStorageCommand.Validate,
            "backfill" => SecretStorageCommand.Backfill,
            _ => SecretStorageCommand.Validate
        };

        // Only a Validate result can hide an unknown word, so these comparisons matter just for
        // that case; a real validate or backfill passes through.
        if (command == SecretStorageCommand.Validate && !string.Equals(subcommandArg, "validate", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(subcommandArg, "backfill", StringComparison.OrdinalIgnoreCase))
        {
            return SecretStorageCommandParseResult.Failure($"Unsupported subcommand '{subcommandArg}'.", showUsage: true);
        }

        var options = new SecretStorageCliOptions
        {
            Command = command
        };

        // Each option lands in a local and stays null when absent; a repeated single-valued option
        // overwrites the earlier value.
        string? connectionString = null;
        string? masterKey = null;
        var retiredKeys = new List<string>();
        int? pageSize = null;
        bool? requireFips = null;
        SecretStorageOutputFormat? outputFormat = null;

        for (var i = 2; i < args.Length; i++)
        {
            var token = args[i];
            if (!token.StartsWith("--", StringComparison.Ordinal))
            {
                return SecretStorageCommandParseResult.Failure($"Unexpected argument '{token}'.", showUsage: true);
            }

            string optionKey;
            string? optionValue = null;

            // A token already starts with --, so any '=' sits at index 2 or later and this test
            // just means an equals sign is present. The split is at the first '=', so
            // --master-key=abc= gives key --master-key and value abc=, which keeps base64 padding.
            var equalsIndex = token.IndexOf('=');
            if (equalsIndex > 1)
            {
                optionKey = token[..equalsIndex];
                optionValue = token[(equalsIndex + 1)..];
            }
            else
            {
                optionKey = token;
                // Without '=', the next argument becomes the value unless it starts with --. A
                // value beginning with -- can only be passed in --key=value form; otherwise the
                // value stays null and the option's own check fails.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    optionValue = args[++i];
                }
            }

            switch (optionKey)
            {
                case "--connection-string":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return SecretStorageCommandParseResult.Failure("--connection-string requires a value.", showUsage: true);
                    }

                    connectionString = optionValue.Trim();
                    break;
                case "--master-key":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return SecretStorageCommandParseResult.Failure("--master-key requires a value.", showUsage: true);
                    }

                    masterKey = optionValue.Trim();
                    break;
                case "--retired-master-key":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return SecretStorageCommandParseResult.Failure("--retired-master-key requires a value.", showUsage: true);
                    }

                    // Retired keys accumulate in order across repeats, with duplicates kept.
                    retiredKeys.Add(optionValue.Trim());
                    break;
                case "--page-size":
                    // int.TryParse fails for text outside the int range as well as for
                    // non-numbers, so 3000000000 is reported as invalid, while 0 or -5 parse and
                    // are rejected below.
                    if (string.IsNullOrWhiteSpace(optionValue) || !int.TryParse(optionValue, out var pageSizeValue))
                    {
                        return SecretStorageCommandParseResult.Failure("--page-size requires a valid integer value.", showUsage: true);
                    }

                    if (pageSizeValue <= 0)
                    {
                        return SecretStorageCommandParseResult.Failure("--page-size must be greater than zero.", showUsage: true);
                    }

                    pageSize = pageSizeValue;
                    break;
                case "--require-fips":
                    // bool.TryParse accepts true or false in any letter case; yes or 1 fail.
                    if (string.IsNullOrWhiteSpace(optionValue) || !bool.TryParse(optionValue, out var requireFipsValue))
                    {
                        return SecretStorageCommandParseResult.Failure("--require-fips requires 'true' or 'false'.", showUsage: true);
                    }

                    requireFips = requireFipsValue;
                    break;
                case "--output":
                    if (string.IsNullOrWhiteSpace(optionValue))
                    {
                        return SecretStorageCommandParseResult.Failure("--output requires a value (table or json).", showUsage: true);
                    }

                    // The value is trimmed and lowercased before matching, so ' JSON ' selects
                    // Json. Anything else becomes null and fails, and the error quotes the value
                    // as typed.
                    outputFormat = optionValue.Trim().ToLowerInvariant() switch
                    {
                        "table" => SecretStorageOutputFormat.Table,
                        "json" => SecretStorageOutputFormat.Json,
                        _ => null
                    };

                    if (outputFormat is null)
                    {
                        return SecretStorageCommandParseResult.Failure($"Unsupported output format '{optionValue}'.", showUsage: true);
                    }
                    break;
                default:
                    return SecretStorageCommandParseResult.Failure($"Unrecognized option '{optionKey}'.", showUsage: true);
            }
        }

        // RetiredMasterKeys is null rather than an empty list when none were given, matching the
        // other unset options.
        options = options with
        {
            ConnectionString = connectionString,
            MasterKey = masterKey,
            RetiredMasterKeys = retiredKeys.Count > 0 ? retiredKeys : null,
            PageSize = pageSize,
            RequireFipsCompliance = requireFips,
            OutputFormat = outputFormat
        };

        return SecretStorageCommandParseResult.Success(options);
    }

    private static bool ContainsHelpFlag(string[] args)
    {
        // The match is on the whole argument and ignores case, so --HELP counts but --help=x does
        // not.
        return args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSecretStorageCommand(string[] args)
    {
        return args.Length >= 1
            && string.Equals(args[0], "secret-storage", StringComparison.OrdinalIgnoreCase);
    }

    public static string GetUsage() => UsageText;
}
