/*
 * Turns a raw argument array into CLI options for the single command "marketplace listings
 * execution update", or into a failure carrying a message and a request to show usage. Parse
 * checks the four command words, then looks for a help flag anywhere. It then walks the remaining
 * arguments, using ReadOption to split each option into name and value and to report whether the
 * next argument was taken as that value. Each option is validated as it is read, and the first bad
 * one stops parsing. Whether the listing id, containerization flag and tenant are present is left
 * to the handler.
 */
using WelsaTo.Cli.Models;
using WelsaTo.Core.Marketplace;

namespace WelsaTo.Cli.Services;

/// <summary>Parses CLI arguments for marketplace listing execution commands.</summary>
public static class MarketplaceListingExecutionCommandParser
{
    /// <summary>
    /// GetUsage returns this text unchanged; Parse itself never reads it.
    /// </summary>
    private const string UsageText =
@"Usage:
  welsato marketplace listings execution update --tenant-id <guid> --listing-id <id> --containerized <true|false> [options]

Options:
  --tenant-id <guid>        Tenant identifier owning the listing draft.
  --listing-id <id>         Listing identifier to update.
  --containerized <bool>    Whether the agent must run inside an isolated container.
  --default-runtime <name>  Default runtime identifier for containerized execution.
  --sandbox-notes <text>    Optional notes about sandboxing expectations.
  --workspace-id <guid>     Workspace identifier (used for RBAC token resolution).
  --api-base-url <uri>      WelsaTo API base URL.
  --access-token <token>    Bearer token for the WelsaTo API.
  --help                    Display this message.";

    public static MarketplaceListingExecutionCommandParseResult Parse(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            return MarketplaceListingExecutionCommandParseResult.Failure(
                "No command provided.",
                showUsage: true);
        }

        if (!IsMarketplaceListingExecutionCommand(args))
        {
            return MarketplaceListingExecutionCommandParseResult.Failure(
                "Unsupported command. Use 'welsato marketplace listings execution update'.",
                showUsage: true);
        }

        // Help is checked across every argument, values included, so "--default-runtime -h" shows
        // usage instead of setting a runtime. Help also wins over any invalid option present.
        if (ContainsHelpFlag(args))
        {
            return MarketplaceListingExecutionCommandParseResult.Failure(null, showUsage: true);
        }

        // Every option starts null so omitted values can be told apart from supplied ones. A
        // repeated option overwrites the earlier value.
        Guid? tenantId = null;
        string? listingId = null;
        bool? containerized = null;
        string? defaultRuntime = null;
        string? sandboxNotes = null;
        Guid? workspaceId = null;
        string? apiBaseUrl = null;
        string? accessToken = null;

        // Index 4 skips the four command words already matched by
        // IsMarketplaceListingExecutionCommand.
        for (var i = 4; i < args.Length; i++)
        {
            var arg = args[i];

            // A bare word here is a value with no option before it, such as the "b" in
            // "--listing-id a b".
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                return MarketplaceListingExecutionCommandParseResult.Failure(
                    $"Unexpected argument '{arg}'.",
                    showUsage: true);
            }

            var (name, value, consumed) = ReadOption(args, i);
            // When ReadOption took the next argument as the value, i is advanced once here and
            // again by the loop, which skips that value.
            if (consumed)
            {
                i++;
            }

            switch (name)
            {
                case "--tenant-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var parsedTenant))
                    {
                        return MarketplaceListingExecutionCommandParseResult.Failure(
                            "--tenant-id requires a valid GUID value.",
                            showUsage: true);
                    }
                    tenantId = parsedTenant;
                    break;

                case "--listing-id":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return MarketplaceListingExecutionCommandParseResult.Failure(
                            "--listing-id requires a value.",
                            showUsage: true);
                    }
                    listingId = value.Trim();
                    break;

                case "--containerized":
                    if (string.IsNullOrWhiteSpace(value) ||
                        !bool.TryParse(value, out var parsedContainerized))
                    {
                        return MarketplaceListingExecutionCommandParseResult.Failure(
                            "--containerized requires 'true' or 'false'.",
                            showUsage: true);
                    }
                    containerized = parsedContainerized;
                    break;

                // Runtime and notes accept a missing or blank value without failing. It just sets
                // the field back to null, even over an earlier value.
                case "--default-runtime":
                    defaultRuntime = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    break;

                case "--sandbox-notes":
                    sandboxNotes = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    break;

                case "--workspace-id":
                    if (string.IsNullOrWhiteSpace(value) || !Guid.TryParse(value, out var parsedWorkspace))
                    {
                        return MarketplaceListingExecutionCommandParseResult.Failure(
                            "--workspace-id requires a valid GUID value.",
                            showUsage: true);
                    }
                    workspaceId = parsedWorkspace;
                    break;

                case "--api-base-url":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return MarketplaceListingExecutionCommandParseResult.Failure(
                            "--api-base-url requires a value.",
                            showUsage: true);
                    }
                    apiBaseUrl = value.Trim();
                    break;

                case "--access-token":
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return MarketplaceListingExecutionCommandParseResult.Failure(
                            "--access-token requires a value.",
                            showUsage: true);
                    }
                    accessToken = value.Trim();
                    break;

                // Option names are matched case-sensitively, so "--Tenant-Id" lands here as
                // unrecognized.
                default:
                    return MarketplaceListingExecutionCommandParseResult.Failure(
                        $"Unrecognized option '{name}'.",
                        showUsage: true);
            }
        }

        // Command is fixed to Update because only that command gets past the earlier checks.
        var options = new MarketplaceListingExecutionCliOptions
        {
            Command = MarketplaceListingExecutionCommand.Update,
            TenantId = tenantId,
            ListingId = listingId,
            Containerized = containerized,
            DefaultRuntime = defaultRuntime,
            SandboxNotes = sandboxNotes,
            WorkspaceId = workspaceId,
            ApiBaseUrl = apiBaseUrl,
            AccessToken = accessToken
        };

        return MarketplaceListingExecutionCommandParseResult.Success(options);
    }

    public static string GetUsage() => UsageText;

    /// <summary>
    /// Matching ignores case, so "--HELP" and "-H" also count.
    /// </summary>
    private static bool ContainsHelpFlag(string[] args) =>
        args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(arg, "-h", StringComparison.OrdinalIgnoreCase));

    private static bool IsMarketplaceListingExecutionCommand(string[] args)
    {
        if (args.Length < 4)
        {
            return false;
        }

        return string.Equals(args[0], "marketplace", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(args[1], "listings", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(args[2], "execution", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(args[3], "update", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Two forms are read. "--name=value" splits at the first '=', and "--name value" takes the
    /// next argument unless it starts with "--". For example, "--sandbox-notes=a=b" gives the value
    /// "a=b", while "--containerized --listing-id x" leaves --containerized with a null value,
    /// which its case then rejects.
    /// </summary>
    private static (string Name, string? Value, bool Consumed) ReadOption(string[] args, int index)
    {
        var arg = args[index];
        var equalsIndex = arg.IndexOf('=');
        // Parse passes only arguments starting with "--", so any '=' found sits at index 2 or
        // later and this split applies whenever one is present. "--=x" yields the name "--", and
        // "--tenant-id=" yields an empty value that its case rejects.
        if (equalsIndex > 1)
        {
            return (arg[..equalsIndex], arg[(equalsIndex + 1)..], false);
        }

        // A following argument with a single dash, such as "-5", is still taken as the value.
        if (index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            return (arg, args[index + 1], true);
        }

        return (arg, null, false);
    }
}
