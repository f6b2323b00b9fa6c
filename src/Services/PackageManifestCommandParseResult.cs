/*
 * Result of parsing package manifest command arguments: Success carries the options, while Failure
 * carries an error message, whether usage help should be shown, and no options.
 */
namespace WelsaTo.Cli.Services;

public sealed record PackageManifestCommandParseResult(
    bool IsSuccess,
    bool ShowUsage,
    string? ErrorMessage,
    Models.PackageManifestCliOptions? Options)
{
    public static PackageManifestCommandParseResult Success(Models.PackageManifestCliOptions options)
        => new(true, false, null, options);

    public static PackageManifestCommandParseResult Failure(string message, bool showUsage)
        => new(false, showUsage, message, null);
}
