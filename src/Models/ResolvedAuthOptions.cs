/*
 * Resolved auth settings; ApiBaseUri stays null unless set, with no default address.
 */
namespace WelsaTo.Cli.Models;

public sealed record ResolvedAuthOptions
{
    public AuthOutputFormat OutputFormat { get; init; } = AuthOutputFormat.Table;

    public string ProfileName { get; init; } = string.Empty;

    public Uri? ApiBaseUri { get; init; }
}
