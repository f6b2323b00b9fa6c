/*
 * Holds the outcome of parsing the doctor command's arguments: either parsed options or an error
 * message, plus a flag saying whether usage text should be shown. The two factory methods build
 * these two shapes.
 */
namespace WelsaTo.Cli.Models;

public sealed record DoctorCommandParseResult(
    bool IsSuccess,
    DoctorCliOptions? Options,
    string? ErrorMessage,
    bool ShowUsage)
{
    public static DoctorCommandParseResult Success(DoctorCliOptions options)
    {
        // Because of this check, a result built by Success always has non-null Options.
        ArgumentNullException.ThrowIfNull(options);

        return new DoctorCommandParseResult(
            IsSuccess: true,
            Options: options,
            ErrorMessage: null,
            ShowUsage: false);
    }

    public static DoctorCommandParseResult Failure(string message, bool showUsage)
    {
        return new DoctorCommandParseResult(
            IsSuccess: false,
            Options: null,
            ErrorMessage: message,
            ShowUsage: showUsage);
    }
}
